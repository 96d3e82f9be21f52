namespace SaaS.WebUI.RestAPI.Model
{
    /// <summary>
    /// The settings of the team (tower) an external channel is integrated with.
    /// </summary>
    public class IntegratedTowerSettings
    {
        public string TowerId { get; set; }

        public string NodeName { get; set; }

        public bool PreferGlobalBotMap { get; set; }

        public bool PreferGlobalGrantsConfig { get; set; }

        public bool PreferGlobalVariables { get; set; }

        public bool PreferGlobalWorkflows { get; set; }

        public bool PreferGlobalWorkspaces { get; set; }

        public bool TeamMembershipAll { get; set; }

        public string TeamManagementPermissions { get; set; }
    }
}
