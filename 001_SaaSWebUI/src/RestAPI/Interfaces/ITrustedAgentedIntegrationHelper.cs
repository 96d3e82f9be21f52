using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ITrustedAgentedIntegrationHelper
    {

        /// <summary>
        /// Get all external events, both sent and unprocessed events
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        TrustedAgentResponse GetTrustedAgentsEvent(ISessionContext session, int pageNumber, int pageSize);

    }
}
