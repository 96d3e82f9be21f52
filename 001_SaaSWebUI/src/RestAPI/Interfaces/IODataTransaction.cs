/*
 * Contract for the data operations the OData layer runs against business objects: finding a record
 * by RecId or by a key field and value, processing command data inside an ObjectTransaction,
 * listing instances by query options or key matches, and reading binary data by record id.
 */
using System.Collections.Generic;
using DataLayer;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using SaaS.WebUI.Services;
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IODataTransaction
    {
        /// <summary>
        /// Finds a business object by its RecId
        /// </summary>
        OBTATECIntegrationFindBOResponse FindBusinessObject(ISessionContext Context, string sessionKey, string tenantId, string boType, string recId);

        /// <summary>
        /// Finds a business object by a key field and its value
        /// </summary>
        OBTATECIntegrationFindBOResponse FindBusinessObject(ISessionContext Context, string sessionKey, string tenantId, string boType, string key, string value);

        /// <summary>
        /// This overload returns nothing; callers that need a SaveAndActionResponse back use the
        /// overload that takes shouldSave.
        /// </summary>
        void ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result, string mode);

        SaveAndActionResponse ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result, string mode, bool shouldSave);

        /// <summary>
        /// The optional search text and non-nullable property list both default to null.
        /// </summary>
        List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithFusionLink(ISessionContext sessionContext, string businessObject, List<string> recIds,
            ODataQueryOptions oDataQueryOptions, string searchQuery = null, List<IEdmProperty> nonNullableProperties = null);

        /// <summary>
        /// fieldName defaults to RecId, so passing only a value matches on the record id.
        /// </summary>
        List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithFKMatch(ISessionContext sessionContext, string businessObject, string value, string fieldName = "RecId");

        List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithPKMatch(ISessionContext sessionContext, string businessObject, string parentBO, string FKkey, string PKKey, string key);

        byte[] FindBinaryData(ISessionContext Context, string recId);
    }
}
