using DataLayer;
using System.Threading.Tasks;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ITAAuthHelper
    {
        /// <summary>
        /// Function to toggle engine hub connection.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="connState"></param>
        ProcessAuthResponse ToggleEngineHubConnection(ISessionContext session, bool connState, int poolinginterval, int _poolinglimit);

        /// <summary>
        /// Inertnal function to load engine hub response
        /// </summary>
        /// <param name="session"></param>
        Task<TrustedAgentResponse> LoadAuthResponse(ISessionContext session, string routerurl);
    }
}
