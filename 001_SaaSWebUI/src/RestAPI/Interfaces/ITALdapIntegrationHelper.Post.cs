/*
 * Adds the asynchronous LDAP post to the trusted agent helper contract; it returns the router's
 * status and body.
 */
using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public partial interface ITALdapIntegrationHelper
    {
        Task<TrustedAgentResponse> LoadLdapResponseAsync(ISessionContext session, string routerurl, object payload);
    }
}
