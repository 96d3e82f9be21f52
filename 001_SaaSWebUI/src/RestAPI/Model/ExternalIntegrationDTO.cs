namespace SaaS.WebUI.RestAPI.Model
{
    public class ExternalIntegrationDTO
    {
        public string RecID { get; set; }
        public string TenantPAT { get; set; }
        public string ExternalId { get; set; }
        public string ObjectDefinitionId { get; set; }
        public string SharedObjectId { get; set; }
        public string Name { get; set; }
        public string Configuration_Applications { get; set; }
        public string ConfigId { get; set; }
        public string ExternalChannel { get; set; }
        public string SubAccount { get; set; }
        public GitHubRepository GitHubRepository { get; set; }
        public IntegratedTowerSettings IntegratedTowerSettings { get; set; }
        public string BotIdentifier { get; set; }
        public string GitHubAppId { get; set; }
        public string AzureHubUrl { get; set; }
        public string NodeName { get; set; }
        public Node Node { get; set; }
        public string Protocol { get; set; }
        public bool? UseHttps { get; set; }
    }
}
