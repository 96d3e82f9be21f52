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
    }
}
