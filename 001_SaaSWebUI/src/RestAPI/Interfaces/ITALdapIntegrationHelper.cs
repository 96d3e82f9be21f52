using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public partial interface ITALdapIntegrationHelper
    {
        /// <summary>
        /// Method to process Ldap Requests.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="request"></param>
        /// <param name="poolinginterval"></param>
        /// <param name="poolinglimit"></param>
        /// <returns></returns>
        ProcessLdapResponse ProcessLdapRequest(ISessionContext session, object request, string routerurl, int poolinginterval, int poolinglimit);
        /// <summary>
        /// This method loads the agent based on the Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="routerurl"></param>
        /// <returns></returns>
        Task<TrustedAgentResponse> LoadLdapResponseAsync(ISessionContext session, string routerurl);

        /// <summary>
        ///  This method loads agent based on event asynchronous
        /// </summary>
        /// <param name="session"></param>
        /// <param name="request"></param>
        /// <param name="routerurl"></param>
        /// <returns></returns>
        TrustedAgentResponse ProcessLdapSyncRequest(ISessionContext session, object request, string routerurl);
    }
}
