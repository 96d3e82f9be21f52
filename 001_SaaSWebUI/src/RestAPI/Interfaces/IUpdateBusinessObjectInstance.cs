using SaaS.WebUI.Services;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IUpdateBusinessObjectInstance
    {

        /// <summary>
        /// This method calls ODataServetTransaction for Updating the data in BusinessObject using ObjectCommanData parameter 
        /// </summary>
        /// <param name="Context">SessionContext from where the query is made</param>
        /// <param name="sessionKey">Unique Identification key for user session</param>
        /// <param name="tenantId">Tenant specific Id</param>
        /// <param name="commandData">Provides BusinessObject information and BusinessObject field names and value for saving data.</param>
        /// <returns>Response object with RecId set to the newly created BO Record Id and Info set to the warning information and ErrorCode</returns>
        OBTATECIntegrationUpdateBOResponse UpdateBusinessObject(ISessionContext Context,
            string sessionKey, string tenantId, ObjectCommandData commandData, string mode = "Update");

        /// <summary>
        /// This method calls ODataServetTransaction for Updating the data in BusinessObject using ObjectCommanData parameter 
        /// </summary>
        /// <param name="context">SessionContext from where the query is made</param>
        /// <param name="sessionKey">Unique Identification key for user session</param>
        /// <param name="tenantId">Tenant specific Id</param>
        /// <param name="commandData">Provides BusinessObject information and BusinessObject field names and value for saving data.</param>
        /// <param name="promptData">PromptData.</param>
        /// <returns></returns>
        OBTATECIntegrationUpdateBOResponse UpdateBusinessObjectWithPromptData(ISessionContext context,
            string sessionKey, string tenantId, ObjectCommandData commandData, List<PromptData> promptData, string mode = "Update");

        /// <summary>
        /// Get File Binary Data
        /// </summary>
        /// <param name="context"></param>
        /// <param name="recId"></param>
        /// <returns></returns>
        byte[] GetFileBinaryData(ISessionContext context, string recId);
    }
}
