/*
 * Serves the REST API's autocomplete and universal-search requests. GetAutocompleteResultData
 * turns a table name into a metadata key, loads the table metadata and passes it to
 * GetTypeAheadPreviewData for one page of records. It then packages those records with the primary
 * key reference, the field metadata and the total row count. Search loads the universal search
 * definition through the injected IObjectMatchingHelper, narrows its sources to one object type
 * when one is given, and runs a single matched-text search. Each public method catches its own
 * exceptions, logs them under its own error code and returns an empty result or null instead of
 * throwing.
 */
using Autofac;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Context;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class FullTextSearchHelper : IFullTextSearch
    {
        /// <summary>
        /// Static and shared by every instance; the parameterless constructor resolves its helper
        /// from this container.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        /// <summary>
        /// Used only by Search, which gets both the search definition and the search execution from
        /// it.
        /// </summary>
        IObjectMatchingHelper objectMatchingHelper;
        #region Constructors
        public FullTextSearchHelper()
        {
            objectMatchingHelper = container.Resolve<IObjectMatchingHelper>();
        }
        /// <summary>
        /// Lets a caller supply the object-matching helper instead of resolving it from the shared
        /// container.
        /// </summary>
        public FullTextSearchHelper(IObjectMatchingHelper objectMatching)
        {
            objectMatchingHelper = objectMatching;
        }
        #endregion
        #region Methods Definitions
        /// <summary>
        /// Get AutocompleteResultData which contains the object data and total rows for the particular object.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <param name="searchText"></param>
        /// <param name="top"></param>
        /// <param name="partialWordSearch"></param>
        /// <param name="useLikeSearch"></param>
        /// <param name="likeSearchField"></param>
        /// <param name="doNotSort"></param>
        /// <param name="condition"></param>
        /// <param name="skip"></param>
        /// <returns></returns>
        public AutocompleteResultData GetAutocompleteResultData(ISessionContext context, string tableName, string searchText, int top, bool partialWordSearch, bool useLikeSearch, string likeSearchField, bool doNotSort, IExpressionMetaData condition, int skip = 0)
        {
            try
            {
                // Builds the metadata key: a name without "__" gets "#" appended ("Incident"
                // becomes "Incident#"), while every "__" in a name becomes "#" ("Task__Assignment"
                // becomes "Task#Assignment").
                string tableNameForGetTableMetaData = tableName;
                if (tableNameForGetTableMetaData.Contains("__"))
                    tableNameForGetTableMetaData = tableNameForGetTableMetaData.Replace("__", "#");
                else
                    tableNameForGetTableMetaData += "#";

                ITableMetaData tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableNameForGetTableMetaData, context);
                // This throw is caught below, so an unknown table is logged and the caller
                // receives an empty AutocompleteResultData.
                if (tableMeta == null)
                    throw new Exception(string.Format(S._S("Object definition not found: '{0}'"), tableNameForGetTableMetaData));
                PreviewData typeaheadPreviewData;
                int totalRows;
                // Sorting is turned on by passing the negation of doNotSort; totalRows comes back
                // through the out parameter.
                typeaheadPreviewData = GetTypeAheadPreviewData(context, tableMeta, likeSearchField, searchText, partialWordSearch, top, useLikeSearch, !doNotSort, condition, out totalRows, skip);
                var resultdata = new AutocompleteResultData
                {
                    searchText = searchText,
                    keyRef = tableMeta.PrimaryKeyFieldRef,
                    data = typeaheadPreviewData != null ? typeaheadPreviewData.Records : new List<Dictionary<string, object>>(),

                    metaData = typeaheadPreviewData?.Fields,

                    totalRows = totalRows
                };
                return resultdata;
            }
            catch (Exception ex)
            {
                LogAccess _logger = new LogAccess();
                _logger.LogError("APP-ODA-05150", SubSystemID.OBJECTS, new LoggingContext(context.ApplicationID()), ex, "FullTextSearchHelper- Exception found at GetAutocompleteResultData");
            }
            // Reached only after an exception has been logged.
            return new AutocompleteResultData();
        }
        /// <summary>
        /// Get table metadata for particular object.
        /// </summary>
        /// <param name="objectRef"></param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        public ITableMetaData GetTableMetaData(string objectRef, ISessionContextEx sessionContext)
        {
            try
            {
                // A null context or a blank objectRef returns null without a lookup; unlike the
                // autocomplete path, objectRef is used as the key exactly as given, with no "#"
                // added.
                if (sessionContext != null && !string.IsNullOrWhiteSpace(objectRef))
                {
                    ITableMetaData tableMetaData = DataLayer.Meta.Readonly.Get<ITableMetaData>(objectRef, sessionContext);
                    return tableMetaData;
                }
            }
            catch (Exception ex)
            {
                LogAccess _logger = new LogAccess();
                _logger.LogError("APP-ODA-05151", SubSystemID.OBJECTS, new LoggingContext(sessionContext.ApplicationID()), ex, "FullTextSearchHelper- Exception found at GetTableMetaData");
            }
            return null;
        }
        /// <summary>
        /// Search through all objects or a specific type of object and return the object results.
        /// </summary> 
        /// <param name="context"></param>
        /// <param name="query"></param>
        /// <param name="fromRows"></param>
        /// <param name="rowsCount"></param>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public ObjectMatchingController.SearchObjectsResult Search(ISessionContext context, string query, int fromRows = 0, int rowsCount = 50, string objectType = null)
        {
            try
            {
                if (context != null && !string.IsNullOrWhiteSpace(query))
                {
                    HEAT.ObjectMatching.Models.ObjectMatching universalSearchObjects = objectMatchingHelper.GetUniversalSearch(context, true);
                    // With an objectType, only sources whose SourceName equals it exactly
                    // (case-sensitive) are kept.
                    var searchSource = string.IsNullOrEmpty(objectType) ? universalSearchObjects.SearchSources : universalSearchObjects.SearchSources.Where(p => p.SourceName == objectType).ToList();
                    // If no source matches, no search runs and the empty result below is returned.
                    if (searchSource.Any())
                    {
                        // The whole query is sent as a single MatchedText condition.
                        List<SearchCondition> searchConditions = new List<SearchCondition> { new SearchCondition { ConditionType = MetaDataDefinition.Revisions.R1.SearchConditionType.MatchedText, FieldValue = query } };
                        ObjectMatchingController.SearchObjectsResult searchObjs = objectMatchingHelper.SearchObjects(searchSource, searchConditions, fromRows, rowsCount, context);
                        return searchObjs;
                    }
                }
            }
            catch (Exception ex)
            {
                LogAccess _logger = new LogAccess();
                _logger.LogError("APP-ODA-05152", SubSystemID.OBJECTS, new LoggingContext(context.ApplicationID()), ex, "FullTextSearchHelper- Exception found at Search");
            }
            // Returned for a null context, a blank query, no matching source, or after a logged
            // exception.
            return new ObjectMatchingController.SearchObjectsResult();
        }
        #endregion
    }
}
