using DataLayer;
using SaaS.WebUI.Services;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IArchiveBusinessObjectInstance
    {
        /// <summary>
        /// Method for deleting a BO which has IsArchiveSupported as false
        /// </summary>
        /// <param name="context">SessionContext</param>
        /// <param name="objectId">BO Type</param>
        /// <param name="key">|BO RecordId</param>
        /// <returns></returns>
        OBTATECIntegrationDeleteBOResponse DeleteObject(ISessionContext sessionContext, string objectId, string key);

        /// <summary>
        /// Method for deleting a BO which has IsArchiveSupported as false
        /// </summary>
        /// <param name="context">SessionContext</param>
        /// <param name="objectType">BO Type</param>
        /// <param name="key">|BO RecordId</param>
        /// <returns></returns>
        OBTATECIntegrationDeleteBOResponse DeleteObjectWithPromptData(ISessionContext context, string objectType, string key, List<PromptData> promptData);

    }
}
