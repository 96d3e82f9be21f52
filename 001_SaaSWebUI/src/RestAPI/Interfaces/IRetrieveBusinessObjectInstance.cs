using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Models;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.AppServer.Contract;


namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IRetrieveBusinessObjectInstance
    {

        /// <summary>
        /// This method takes the OdataQuery parameter and the return the count for that query parameter.
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="businessObject">Name of the BusinessObject</param>
        /// <param name="oDataQueryOptions">OdataQuery parameters. Query parameters operation is performed on.</param>
        /// <param name="nonNullableProperties">List of non-nullable properties of given BO which should be treated as composed actions.</param>
        /// <returns>Count of BO records.</returns>
        long GetBusinessObjectListCount(ISessionContext sessionContext, string businessObject,
            ODataQueryOptions oDataQueryOptions, List<IEdmProperty> nonNullableProperties = null, string savedSearchId = null);


        /// <summary>
        /// Method to get the list of instance for  BusinessObject.
        /// </summary>
        /// <param name="sessionContext">SessionContext from where the query is made</param>
        /// <param name="businessObject">BusinessObject name</param>
        /// <param name="oDataQueryOptions">OdataQuery parameters. Query parameters operation is performed on.</param>
        /// <param name="count">Set count of the BusinessObject records. If not null.</param>
        /// <param name="searchQuery">A free text string to search.</param>
        /// <param name="nonNullableProperties">List of non-nullable properties of given BO which should be treated as composed actions.</param>
        /// <param name="savedSearchId">FusionSavedSearchId for search with name</param>
        /// <param name="def">SearchDefinition</param>
        /// <returns>List of BusinessObject</returns>
        List<List<WebServiceBusinessObject>> GetBusinessObjectList(ISessionContext sessionContext,
            string businessObject, ODataQueryOptions oDataQueryOptions, out long count, string searchQuery = null,  List<IEdmProperty> nonNullableProperties = null, string savedSearchId = null, SearchDefinition def = null);
        
        /// <summary>
        /// Method to get an instance of BusinessObject.
        /// </summary>
        /// <param name="sessionContext">SessionContext from where the query is made</param>
        /// <param name="businessObject">BusinessObject name</param>
        /// <param name="value">Key Value</param>
        /// <param name="oDataQueryOptions">OdataQuery parameters. Query parameters operation is performed on.</param>
        /// <param name="fieldName">KeyName of the BusinessObject</param>
        /// <param name="itemType">ItemType in case of BusinessObject Item</param>
        WebServiceBusinessObject GetBusinessObjectInstance(ISessionContext sessionContext, string businessObject,
            string value, ODataQueryOptions oDataQueryOptions, string fieldName = "RecId", string itemType = "");

        /// <summary>
        /// Get the dependent objects from the Expanded Values
        /// </summary>
        /// <param name="selectedItems"></param>
        /// <param name="sessionContext"></param>
        /// <param name="parentBoName"></param>
        /// <param name="recId"></param>
        /// <returns></returns>
        List<GetDependentObjectsModel> GetExpandedValues(IEnumerable<SelectItem> selectedItems, ISessionContext sessionContext, string parentBoName, string recId);
    }

}
