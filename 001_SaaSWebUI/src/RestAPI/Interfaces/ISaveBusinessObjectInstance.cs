using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ISaveBusinessObjectInstance
    {
        /// <summary>
        /// This method calls ODataServetTransaction for saving the data in BusinessObject using ObjectCommanData parameter 
        /// </summary>
        /// <param name="sessionContext">SessionContext from where the query is made</param>
        /// <param name="commandData">Provides BusinessObject information and BusinessObject field names and value for saving data.</param>
        /// <returns></returns>
        OBTATECIntegrationCreateBOResponse CreateObject(ISessionContext sessionContext, ObjectCommandData commandData);

        /// <summary>
        /// This method calls ODataServetTransaction for saving the data in BusinessObject using ObjectCommanData parameter 
        /// </summary>
        /// <param name="context">SessionContext from where the query is made</param>
        /// <param name="commandData">Provides BusinessObject information and BusinessObject field names and value for saving data.</param>
        /// <param name="promptData">PromptData</param>
        /// <returns></returns>
        OBTATECIntegrationCreateBOResponse CreateObjectWithPromptData(ISessionContext context, ObjectCommandData commandData, List<PromptData> promptData);
    }
}
