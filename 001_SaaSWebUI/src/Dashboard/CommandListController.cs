using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DataLayer;
using static DataLayer.Meta;
using DataLayer.Modularization;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using JsonReadWrite;
using AppServer;
using AppServer.HealthMonitor.Classes;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using HEAT.ObjectMatching.Controllers;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using DataLayer.Helpers;
using static DataLayer.Helpers.PrivilegeHelper;

namespace SaaS.WebUI.Dashboard
{
    public static partial class CommandListController
    {
        public static List<string[]> GetBusinessObjects(ISessionContext sessionContext)
        {
            return MetadataUtils.GetUserDisplayTableNames(sessionContext);
        }

        /// <summary>
        /// Get fields for the specified business object
        /// </summary>
        public static IEnumerable GetFields(string objectId, ISessionContext context)
        {
            var tableData = Readonly.Get<ITableMetaData>(objectId, context);
            return tableData.Fields.Select(keyValuePair => new
            {
                name = keyValuePair.Value.FieldName,
                type = keyValuePair.Value.DataType.ToString(),
                desc = keyValuePair.Value.Description,
                hidden = keyValuePair.Value.HideFromUI
            });
        }

        /// <summary>
        /// Get definition of a grid
        /// </summary>
        public static string GetGridDefinition(ISessionContext sessionContext, string objectId, string gridName)
        {
            return JsonObject.ObjectToJson(Readonly.Get<IGridMetaData>(gridName, sessionContext));
        }

        /// <summary>
        /// Get data from a saved search
        /// </summary>
        /// <param name="fieldNames">The fields to return data for - or null to return for all</param>
        public static CommandList RunSavedSearch(ISessionContext sessionContext,
            string objectId, string searchId, List<string> fieldNames,
            string sortBy, string sortOrder, int startRow, int numRows)
        {
            OrderByDirection sortOrderEnum;
            Enum.TryParse(sortOrder, true, out sortOrderEnum);

            return RunSavedSearch(sessionContext, objectId, searchId, fieldNames, sortBy, sortOrderEnum, startRow, numRows);
        }

        /// <summary>
        /// Get data from a saved search
        /// </summary>
        /// <param name="fieldNames">The fields to return data for - or null to return for all</param>
        public static CommandList RunSavedSearch(ISessionContext sessionContext,
            string objectId, string searchId, List<string> fieldNames,
            string sortBy, OrderByDirection sortOrder, int startRow, int numRows)
        {
            return RunSavedSearchInner(sessionContext, objectId, searchId, fieldNames, sortBy, sortOrder, startRow, numRows);
        }

        /// <summary>
        /// Returns a list of all values of the given object field which are connected to a business object identified by its search-id (condition subset)
        /// </summary>
        /// <param name="sessionContext">Session context used to run the query.</param>
        /// <param name="objectId">Name of the object against which the search id is supposed to run.</param>
        /// <param name="searchId">Id of the search (condition) to be used</param>
        /// <param name="severity">The object field to be evaluated.</param>
        /// <returns>List of string with all the values. </returns>
        public static List<string> GetSeverityList(ISessionContext sessionContext, string objectId, string searchId, string severity)
        {
            if (objectId.EndsWith("#")) objectId = objectId.Substring(0, objectId.Length - 1);
            using (var connection = new Connection(sessionContext))
            {
                var objectQuery = new ObjectQuery(sessionContext)
                {
                    Connection = connection,
                    Distinct = true,
                    DistinctBy = objectId + "." + severity
                };
                ObjectTable t;
                if (!string.IsNullOrEmpty(searchId))
                {
                    var searchDefinition = SearchController.GetSearchDefinitionWithConditions(searchId, sessionContext);
                    var serializer = new ExtJs.JavaScriptSerializer();
                    var conditions = serializer.Deserialize<List<SearchCondition>>(searchDefinition.Query);
                    objectId = searchDefinition.ObjectId;
                    t = objectQuery.AddTable(objectId);
                    GridData2.AddSearchInfoToQuery(sessionContext, objectQuery, t,
                        new GridSearchInfo {ObjectName = t.Table.TableRef, Query = conditions}, false, null);
                }
                else
                {
                    t = objectQuery.AddTable(objectId);
                }
                objectQuery.AddField(t.TableKey, severity);
                var severityList = new List<string>();
                var gotEmptyString = false;
                foreach (var r in objectQuery)
                {
                    var action = r.of[t, severity].IsNull() ? string.Empty : r.of[t, severity].GetValue().ToString();
                    if (string.IsNullOrWhiteSpace(action))
                    {
                        if (gotEmptyString)
                        {
                            continue;
                        }
                        gotEmptyString = true;
                    }
                    severityList.Add(action);
                }
                return severityList;
            }
        }
        /// <summary>
        /// Returns a command list containing the validation list values based on the current list state.
        /// </summary>
        /// <param name="recId">Object id of the parent validation list element used to determine the correct object definition.</param>
        /// <param name="constraints">List of constraints received from current form use to build the graph path. If constraint is missing it creates just one value regardless until constraint is present.</param>
        /// <param name="additionalFields">List of additional fields that should be returned with the query. The model of the parent validtion list object has to implement the additional fields in order to get the information.</param>
        public static CommandList GetValidationListValues(ISessionContext sessionContext, string recId, List<ValidationListConstraint> constraints, List<ValidationListAdditionalField> additionalFields, int count)
        {

            var listConfig = new ValidationListConfig
            {
                configData = new ValidationListConfig.ConfigData
                {
                    validationListAdditionalConfig = additionalFields
                }
            };

            var queryResult = SCValidationListController.QueryValidParameterValues(null, recId, null, String.Empty, null, listConfig, constraints, count - 1, null, sessionContext);

            var commandList = new CommandList();

            foreach (var line in queryResult)
            {
                var dataObject = new JSObject
                {
                    {"RecId", line[0].ToString()},
                    {"Value", line[1].ToString()},
                    {"DisplayValue", line[2].ToString()}
                };

                var index = 4;
                foreach (var additionalField in additionalFields)
                {
                    dataObject.Add(additionalField.boName + "." + additionalField.fieldName, line[index]);
                    index += 1;
                }

                commandList.AddCommand(null, null, null, dataObject);
            }

            return commandList;
        }

        /// <summary>
        /// Get data from a saved search
        /// </summary>
        /// <param name="fieldNames">The fields to return data for - or null to return for all</param>
        private static CommandList RunSavedSearchInner(ISessionContext sessionContext, string objectId, string searchId,
            List<string> fieldNames, string sortBy, OrderByDirection sortOrder, int startRow, int numRows)
        {
            try
            {
                var oq = new ObjectQuery(sessionContext);

                ObjectTable t;

                if (string.IsNullOrEmpty(searchId))
                {
                    t = oq.AddTable(objectId);
                }
                else
                {
                    var searchDefinition = SearchController.GetSearchDefinitionWithConditions(searchId, sessionContext);
                    var serializer = new ExtJs.JavaScriptSerializer();
                    var conditions = serializer.Deserialize<List<SearchCondition>>(searchDefinition.Query);
                    if (String.IsNullOrEmpty(objectId))
                        objectId = searchDefinition.ObjectId;
                    t = oq.AddTable(objectId);
                    GridData2.AddSearchInfoToQuery(sessionContext, oq, t,
                        new GridSearchInfo {ObjectName = t.Table.TableRef, Query = conditions}, false, null);
                }

                var tableMeta = Readonly.Get<ITableMetaData>(objectId, sessionContext);

                if (fieldNames == null)
                {
                    fieldNames = tableMeta.Fields.Select(f => f.Value.FieldName).ToList();
                }

                fieldNames.ForEach(f => { oq.AddField(t.TableKey, f); });

                if (!String.IsNullOrEmpty(sortBy))
                {
                    if (sortBy.IndexOf('.') == -1)
                    {
                        sortBy = t.TableKey + "." + sortBy;
                    }

                    if (tableMeta.Fields.ContainsKey(sortBy.Substring(sortBy.IndexOf('.') + 1)))
                        oq.AddOrderBy(r => r.tf[sortBy], sortOrder, true);
                    else
                        new LogAccess().LogWarn(SubSystemID.Dashboard, LoggingContext.FromSessionContext(sessionContext), String.Format("Invalid sort column: {0}", sortBy));
                }

                var pq = oq.BuildPagingQuery(startRow, numRows);

                using (var connection = new Connection(sessionContext))
                {
                    pq.Connection = connection;

                    var cl = new CommandList();

                    foreach (var r in pq)
                    {
                        var dataItem = new JSObject {{"RecId", r.of[t, t.Table.PrimaryKeyFieldRef].GetString()}};

                        fieldNames.ForEach(f =>  { dataItem[f] = r.of[t, f].GetValue(); });

                        cl.Add(new CommandListItem {data = dataItem});
                    }

                    return cl;
                }
            }
            catch (SqlException)
            {
                throw new FormatException("Invalid Data obtained");
            }
        }
    }
}
