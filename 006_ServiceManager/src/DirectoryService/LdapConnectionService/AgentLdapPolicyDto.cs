/*
 * Carries an LDAP policy id, an agent-installed flag and an untyped payload.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class AgentLdapPolicyDto
    {
        public string PolicyId { get; set; }

        public bool IsAgentInstalled { get; set; }

        public object PayloadMetaData { get; set; }
    }
}
