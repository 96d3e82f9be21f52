using DataLayer;
using ServiceManager.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IPatchIntegrationHandler
    {
        /// <summary>
		/// This method gets Patch data from deployment to the Patch Server
		/// </summary>
		/// <param name="machineName">internal/external URL</param>
		/// <param name="sessionContext">Session Context</param>
		/// <param name="cancellationTokenSource">Cancellation token source</param>
		/// <returns>List of single record with url details</returns>     
		Task<List<PatchResponseDTO>> GetPatchDeployment(string machineName, ISessionContext sessionContext, CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// This method used to save the patch deployment response and format it to POAs along with POAs configs
        /// </summary>
        /// <param name="patchResponseDTOList"></param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        Task<bool> SavePatchDetails(List<PatchResponseDTO> patchResponseDTOList, ISessionContext sessionContext);

        Dictionary<string, string> LogProperties { get; set; }
        ISessionContext SessionContext { get; set; }
    }
}
