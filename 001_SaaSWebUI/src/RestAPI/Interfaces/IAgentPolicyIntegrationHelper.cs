/*
 * Contract for reading, creating and updating agent policies within a user session; each call
 * returns a TrustedAgentResponse, and create and update take LDAP settings.
 */
using DataLayer;
using SaaS.WebUI.RestAPI.Model;


namespace SaaS.WebUI.RestAPI.Interfaces
{
    public  interface IAgentPolicyIntegrationHelper
    {

        TrustedAgentResponse GetAgentPolicy(ISessionContext session);


        TrustedAgentResponse CreateAgentPolicy(ISessionContext session, LdapSettingsDto ldapsettings);
        TrustedAgentResponse UpdateAgentPolicy(ISessionContext session, LdapSettingsDto ldapsettings);
        TrustedAgentResponse GetPolicyById(ISessionContext session, string recId);
    }
}
