using DataLayer;
using SaaS.WebUI.Services;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ObjectMatching.Controllers;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IFullTextSearch
    {
        /// <summary>
        /// This method performs a ObjectMatching in ServiceManager and returns result.
        /// The Object Matching service with search parameters is obtained from cache or created if does not exist.
        /// This method uses the new Object Matching API in Revision 1 Metadata.
        /// </summary>
        /// <param name="context">Logged in User context</param>
        /// <param name="query">Search Query</param>
        /// <param name="fromRows">Start position of the rows in the result set relative to total rows</param>
        /// <param name="rowsCount">Number of items to be returned in the result set</param>
        /// <param name="objectType">Object Type Name (Optional)</param>
        /// <returns></returns>
        ObjectMatchingController.SearchObjectsResult Search(ISessionContext context, string query, int fromRows = 0, int rowsCount = 50, string objectType = null);

        /// <summary>
        /// Get instance of table meta data.
        /// </summary>
        /// <param name="objectRef">Table name</param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        ITableMetaData GetTableMetaData(string objectRef, ISessionContextEx sessionContext);

        /// <summary>
        /// Get search suggestion data
        /// </summary>
        /// <param name="context">User session info</param>
        /// <param name="objectRef">Name of ObjectRef for which to get autocomplete data. Check classic Search REST API for more details about object ref format.</param>
        /// <param name="searchText">Substring to search in the ObjectRef</param>
        /// <param name="top">Limit on number of records that need to be extracted</param>
        /// <param name="partialWordSearch">Whether or not to match partial words</param>
        /// <param name="useLikeSearch">Flag to indicate whether to use SQL LIKE construct to query database or use Exact Match which is a relatively faster operation.</param>
        /// <param name="likeSearchField">Table Field along with its Table alias to be used for SQL LIKE search.</param>
        /// <param name="doNotSort">If it is true then do not sort the output based on relevancy otherwise it will sort the result based on relevancy</param>
        /// <param name="condition">Additional query conditions. (optional)</param>
        /// <param name="skip">No.of.records to Skip</param>
        /// <returns>AutocompleteResultData.</returns>
        AutocompleteResultData GetAutocompleteResultData(ISessionContext context, string objectRef, string searchText, int top, bool partialWordSearch, bool useLikeSearch, string likeSearchField, bool doNotSort, IExpressionMetaData condition, int skip = 0);
    }
}
