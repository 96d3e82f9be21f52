/*
 * Builds the self-service "my items" list and its supporting data. It reads the current role's My
 * Items workspace JSON from metadata and uses it to pick extra card fields, layouts and default
 * saved searches. GetRecent and GetRecentCount share the same joins from each my-item record to
 * its service request, incident, template and delivery-average rows, and the same filters: an
 * optional saved search, free text and the supported-type condition. A saved search used as a
 * filter is also stored as the user's last search under LastSearchKey, and GetMyItemsWorkspaceData
 * and GetMyItemsSavedSearches read it back when choosing which search to mark as default.
 * UpdateIncident and SubmitVote write through scObjectTransaction and commit only when the execute
 * step reports no errors.
 */
using DataLayer;
using DataLayer.Html;
using DataLayer.Mapping;
using HEAT.Attachments.Controllers;
using HEAT.MyItems.Models;
using HEAT.MyItems.Models.Approval;
using HEAT.MyItems.Models.Incident;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.Reporting.Data.Contract.Enums;
using HEAT.Reporting.Data.Contract.Models;
using HEAT.Reporting.Data.Entity.Repositories;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Helpers;
using HEAT.SelfService.Models;
using HEAT.SelfService.Models.Journal;
using HEAT.SelfService.Models.scObjects;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace HEAT.MyItems.Controllers
{
    /// <summary>
    /// The My intems controller.
    /// </summary>
    public partial class MyItemsController
    {
        /// <summary>
        /// The status closed.
        /// </summary>
        private const string StatusClosed = "Closed";

        /// <summary>
        /// The last search key.
        /// </summary>
        private const string LastSearchKey = "$MyItemsLastSearch$";

        /// <summary>
        /// The last search default identifier.
        /// </summary>
        private const string LastSearchDefaultId = "f586955f-8a13-4f8f-a4f2-d3ee27388ad1";

        /// <summary>
        /// The minimum records count.
        /// </summary>
        private const int MinRecordsCount = 20;

        /// <summary>
        /// The supported types sc.
        /// </summary>
        private static readonly string[] SupportedTypesSc = { "ServiceReq", "BRADALIN_ApprovalVoteTracking" };

        /// <summary>
        /// The supported types ss.
        /// </summary>
        private static readonly string[] SupportedTypesSs = { "Incident", "Change", "Problem", "BRADALIN_ApprovalVoteTracking" };

        /// <summary>
        /// Gets the new incident data.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="getActionsListByType">The get actions list by type.</param>
        /// <returns>A new incident data.</returns>
        public static NewIncidentData GetNewIncidentData(ISessionContext context, Action<NewIncidentData, ISessionContext> getActionsListByType)
        {
            // The output starts with the current user's info; Types is filled from the query
            // below, and the caller's callback completes the object afterwards.
            var output = new NewIncidentData
            {
                UserInfo = UserInfoController.RetrieveUserInfoEx(context),
            };

            // The table is declared outside the using block because FillObjectQuery returns the
            // key that Fetch needs for every row.
            ObjectTable table;
            using (var conn = new Connection(context))
            {
                var query = new ObjectQuery(context)
                {
                    Connection = conn,
                };

                // FillObjectQuery adds the incident-type fields to the query and returns the table
                // whose TableKey identifies those fields in each row.
                table = BusinessObject.FillObjectQuery<IncidentType>(query);

                // Select runs the query here, while conn is still open, and turns each row into an
                // IncidentType keyed by RecId, so this step must stay inside the using block.
                output.Types.AddRange(query.Select(r => BusinessObject.Fetch<IncidentType>(r, table.TableKey, context, true, "RecId")));
            }

            // The callback runs after the connection is disposed, with Types already filled, so it
            // can build per-type action lists from them.
            getActionsListByType(output, context);
            return output;
        }

        /// <summary>
        /// Gets the recent count.
        /// </summary>
        /// <param name="filterId">The filter identifier.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>The recent count.</returns>
        public static int GetRecentCount(string filterId, ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                var q = new ObjectQuery(sessionContext)
                {
                    Connection = conn,
                };

                // The my-item table is the root of the query, and the count expression counts its
                // RecId values.
                var tableWithStatusField = q.AddTable(BusinessObject.GetBusinessObjectRef(new MyItem()));
                ExpressionField efield = null;
                var count = 0;
                efield = q.AddExpressionField(r => SQLFunctions.Count(r.of[tableWithStatusField, "RecId"]));
                // The same related tables as in GetRecent are joined here, so the count covers the
                // same joined rows and the same filters can apply to them.
                var myItemTable = q.AddRelatedTable("ServiceReq", "ServiceReq#", tableWithStatusField);
                q.AddRelatedTable("Incident", "Incident#", tableWithStatusField);
                var templateTable = q.AddRelatedTable("ServiceReqTemplate", "ServiceReqTemplate#", myItemTable, joinKind: QueryJoinKind.LeftOuterJoin);
                q.AddRelatedTable("ServiceReqDeliveryAvgView", "ServiceReqDeliveryAvgView#", templateTable, "ServiceReqDeliveryAvgView");

                // A non-empty filterId adds the saved search's conditions and also stores it as
                // the user's last search, so a count request alone updates that option.
                AddSearchFilter(filterId, sessionContext, conn, q);
                AddAllSupportedTypesCondition(sessionContext, q);

                // The aggregate query yields one row, so the loop keeps its value; a null count
                // becomes 0, and no rows at all leaves count at 0.
                foreach (var r in q)
                {
                    count = r.tf[efield.FieldAlias].FetchInt() ?? 0;
                }

                return count;
            }
        }

        /// <summary>
        /// Adds the search filter.
        /// </summary>
        /// <param name="filterId">The filter identifier.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="q">The object query.</param>
        private static void AddSearchFilter(string filterId, ISessionContext sessionContext, IConnection connection, ObjectQuery q)
        {
            // A null or empty filterId adds no condition and leaves the stored last search
            // unchanged.
            if (string.IsNullOrEmpty(filterId))
            {
                return;
            }

            // The definition is loaded together with its conditions, using the caller's open
            // connection.
            var definition = SearchController.GetSearchDefinitionWithConditions(filterId, sessionContext, connection);
            AddSearchFilter(definition, q, sessionContext);
            // Logging here means every list or count request with a filter updates the stored last
            // search; LogLastSearch opens its own connection to do so.
            LogLastSearch(definition, sessionContext);
        }

        /// <summary>
        /// Gets the recent.
        /// </summary>
        /// <returns>Recent.</returns>
        public static List<MyItem> GetRecent(string filterId, int maxRecordsCount, string orderByField, string orderDir, string searchText, ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                // With no throw action supplied, GetMyItemsConfig throws if the role has no My
                // Items workspace, so the request fails before any query runs.
                var myItemsConfig = GetMyItemsConfig(sessionContext);
                // Top never drops below MinRecordsCount: a request for 5 records asks for 20,
                // while a request for 50 asks for 50.
                var q = new ObjectQuery(sessionContext)
                {
                    Connection = conn,
                    Top = maxRecordsCount < MinRecordsCount ? MinRecordsCount : maxRecordsCount,
                };

                // FillObjectQuery adds the MyItem fields and returns the root table; its key is
                // used for every later join and field lookup.
                var table = BusinessObject.FillObjectQuery<MyItem>(q);

                // we need to use static because otherwise we can't know if the record is closed. easier to search for the display order than to change seach def access to apapt per role type of item
                q.AddField(table.TableKey, "Status");

                // Each card-config field is added so that ProcessMyItemData can read it by name
                // from each row, in the order the config lists the entries.
                if (myItemsConfig.myItemsCardConfig != null)
                {
                    foreach (var filter in myItemsConfig.myItemsCardConfig)
                    {
                        // if something is added to the config without a fieldname it gets added as a weird field which messes up the whole query.
                        if (!string.IsNullOrEmpty(filter.Value.FieldName))
                        {
                            q.AddField(table.TableKey, filter.Value.FieldName);
                        }
                    }
                }

                // The service request and incident rows are joined to the my-item table; each one
                // supplies Urgency, and they also supply ReadOnly and Symptom.
                var serviceReqTable = q.AddRelatedTable("ServiceReq", "ServiceReq#", table);
                q.AddFields(serviceReqTable.TableKey, "Urgency", "ReadOnly");
                var incidentTable = q.AddRelatedTable("Incident", "Incident#", table);
                q.AddFields(incidentTable.TableKey, "Symptom", "Urgency");
                // The template is left-outer-joined to the service request, so a row without a
                // template is kept and its template fields read as empty.
                var templateTable = q.AddRelatedTable("ServiceReqTemplate", "ServiceReqTemplate#", serviceReqTable, joinKind: QueryJoinKind.LeftOuterJoin);
                q.AddFields(templateTable.TableKey, "IconName", "Description", "DeliveryCommitment");
                // The delivery-average view is joined under the alias "ServiceReqDeliveryAvgView";
                // its Average field is added by that alias and read the same way in
                // ProcessMyItemData.
                q.AddRelatedTable("ServiceReqDeliveryAvgView", "ServiceReqDeliveryAvgView#", templateTable, "ServiceReqDeliveryAvgView");
                q.AddFields("ServiceReqDeliveryAvgView", "Average");
                // Ordering receives the keys of all three tables plus every field name of the
                // my-item table, so the caller's orderByField can refer to any of them.
                AddOrderByFilter(q, orderByField, orderDir, table.TableKey, serviceReqTable.TableKey, incidentTable.TableKey, table.Table.Fields.Select(x => x.Key).ToArray());
                AddSearchFilter(filterId, sessionContext, conn, q);

                if (!string.IsNullOrEmpty(searchText))
                {
                    // Free text is matched against the query's first table, which is the my-item
                    // table added by FillObjectQuery.
                    SearchConditionParser.MakeFreeTextQuery(searchText, "BRADALIN_MyItem#", sessionContext, q, q.FirstTable);
                }

                // The supported-type condition is added last, after the saved-search and free-text
                // conditions.
                AddAllSupportedTypesCondition(sessionContext, q);

                // Select executes the query, and each row is mapped to a MyItem while the
                // connection is still open.
                return q.Select(r =>
                {
                    // ProcessMyItemData overwrites Description and Urgency with the
                    // service-request and template values, so for incident rows they come back
                    // empty and the fallbacks below fill them.
                    var data = BusinessObject.Fetch<MyItem>(r, table.TableKey, sessionContext, true, "RecId");
                    ProcessMyItemData(data, r, table, templateTable, serviceReqTable, myItemsConfig, conn, sessionContext);

                    // Get message from incident since BRADALIN_MyItem#.Summary is generated once in Analytic and doesn't change afterwards.
                    if (string.IsNullOrEmpty(data.Description))
                    {
                        // The incident Symptom is sanitized, and IsHtmlDescription is true only
                        // when the field's definition reports the HTML data type.
                        data.Description = HtmlHelper.SanitizeHtmlIfAny(r.of[incidentTable, "Symptom"].GetString());
                        data.IsHtmlDescription = r.of[incidentTable, "Symptom"].GetFieldDef()?.DataType == DBDataType.HTML;
                    }

                    // Urgency taken from the service request wins; the incident's Urgency is used
                    // only when that value is empty.
                    data.Urgency = string.IsNullOrEmpty(data.Urgency) ? r.of[incidentTable, "Urgency"].GetString() : data.Urgency;

                    return data;
                }).ToList();
            }
        }

        /// <summary>
        /// Gets the notes.
        /// </summary>
        /// <param name="incidentId">The incident identifier.</param>
        /// <param name="conn">The conn.</param>
        /// <param name="o">The .</param>
        /// <param name="context">The context.</param>
        private static void GetNotes(string incidentId, IConnection conn, IncidentData o, ISessionContext context)
        {
            // Notes are split by owner: notes whose Owner_Valid equals the current user id go to
            // lstMyNotes, and all others go to lstAllNotes.
            var lstNotes = NotesController.GetNotes(incidentId, "Incident#", conn, context);
            if (!lstNotes.Any())
            {
                // An empty notes list returns early, before the user id is looked up.
                return;
            }

            var userId = UserInfoController.RetrieveUserId(context);
            lstNotes.ForEach(note =>
            {
                if (note.Owner_Valid == userId)
                {
                    o.lstMyNotes.Add(note);
                }
                else
                {
                    o.lstAllNotes.Add(note);
                }
            });
        }

        /// <summary>
        /// Gets my items configuration.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="throwException">The throw exception.</param>
        /// <exception cref="Exception">Workspace configuration is not found.</exception>
        /// <returns>My items configuration.</returns>
        private static MyItemsConfig GetMyItemsConfig(ISessionContext context, Action<string> throwException = null)
        {
            // Only the first workspace of type MyItemsSelfService for the current role is used;
            // any later ones are ignored.
            var roleWindowOptions = Meta.Readonly.Get<IRoleWindowOptions>(context.CurrentRole(), context).Workspaces.FirstOrDefault(wc => wc.workspaceType == "MyItemsSelfService");

            if (throwException == null)
            {
                // By default a missing configuration throws an Exception with a localized message;
                // a caller-supplied action that does not throw makes the method return null
                // instead.
                throwException = message => { throw new Exception(S._S(message)); };
            }

            if (roleWindowOptions == null)
            {
                throwException("My Items workspace configuration is not found.");
                return null;
            }

            // The workspace's jsonConfig holds both the per-table item entries and the card field
            // entries.
            return JsonSerializer.Instance.Deserialize<MyItemsConfig>(roleWindowOptions.jsonConfig);
        }

        /// <summary>
        /// Exist Layout Method
        /// </summary>
        /// <param name="layoutName">The layout name.</param>
        /// <param name="sessionContext">Session Context</param>
        private static bool LayoutExists(string layoutName, ISessionContext sessionContext)
        {
            // The layout counts as present when the read-only metadata lookup returns a non-null
            // layout.
            return Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext) is null ? false : true;
        }

        /// <summary>
        /// Gets the my items workspace data.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="throwException">The throw exception.</param>
        /// <param name="getLayoutData">The get layout data.</param>
        /// <returns>The my items workspace data.</returns>
        public static MyItemsConfig GetMyItemsWorkspaceData(ISessionContext context, Action<string> throwException, Func<string, string, ISessionContext, List<SearchDefinition>> getSavedSearchesList, Func<ILayoutMetaData, object> getLayoutData)
        {
            // GetMyItemsConfig receives the same throw action, so a missing workspace is reported
            // through the caller's handler.
            var config = GetMyItemsConfig(context, throwException);
            var myItemsConfig = config.myItemsConfig;

            // A workspace that exists but has no item entries is reported separately from a
            // missing workspace.
            if (myItemsConfig == null)
            {
                throwException("My Items workspace is not configured properly or empty.");
                return null;
            }

            // Layout data is loaded only when a callback is supplied; GetAllSupportedTypes'
            // shorter overload passes null to skip this step.
            if (getLayoutData != null)
            {
                foreach (var item in myItemsConfig)
                {
                    #region We should not load Built-in Service Request Layout during run time

                    // check if we can get the layout for the table
                    if (item.Value.TableRef == "ServiceReq#" && !LayoutExists(item.Value.LayoutName, context))
                    {
                        // A ServiceReq entry whose layout is absent from metadata is skipped, so
                        // it and its child types get no Name or LayoutData, and AppendItemConfig
                        // never throws for it.
                        continue;
                    }
                    #endregion

                    // AppendItemConfig fills Name and LayoutData on the entry itself, then on each
                    // of its child type entries.
                    AppendItemConfig(context, item.Value, getLayoutData);
                    if (item.Value.SupportedChildTypes != null)
                    {
                        foreach (var childItem in item.Value.SupportedChildTypes)
                        {
                            AppendItemConfig(context, childItem, getLayoutData);
                        }
                    }
                }
            }

            if (getSavedSearchesList != null)
            {
                // Saved searches are fetched for the my-item table and the current login through
                // the caller's function.
                var searches = getSavedSearchesList("BRADALIN_MyItem#", context.LoginID(), context);

                // Every saved search is exposed as a search source, whether or not it ends up
                // marked as default.
                config.SearchSources.AddRange(searches);

                var lastSearchId = GetLastSearch(context);
                // When no last search is stored, the fixed default identifier is used instead, so
                // it can match a search with that Id.
                lastSearchId = string.IsNullOrEmpty(lastSearchId) ? LastSearchDefaultId : lastSearchId;

                SearchDefinition myDefault = null;
                SearchDefinition roleDefault = null;
                SearchDefinition lastSearchDefault = null;

                // The loop keeps the last definition matching each rule, so if two searches are
                // flagged isDefaultMy, the later one wins.
                foreach (var definition in searches)
                {
                    if (definition.isDefaultMy)
                    {
                        myDefault = definition;
                    }

                    if (definition.RolesDefault != null && definition.RolesDefault.Contains(context.CurrentRole()))
                    {
                        roleDefault = definition;
                    }

                    if (definition.Id.ToString() == lastSearchId)
                    {
                        lastSearchDefault = definition;
                    }

                    // All flags are cleared inside the loop, so at most one search is marked by
                    // the choice that follows.
                    definition.isDefaultMy = false; //reset ond clean up
                }

                // The user's own default wins over a role default, which wins over the last used
                // search; for example, with one search flagged default and another used last, the
                // flagged one is marked.
                if (myDefault != null)
                {
                    myDefault.isDefaultMy = true;
                }
                else if (roleDefault != null)
                {
                    roleDefault.isDefaultMy = true;
                }
                else if (lastSearchDefault != null)
                {
                    lastSearchDefault.isDefaultMy = true;
                }
            }

            return config;
        }

        /// <summary>
        /// Gets my items saved searches.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>The my items saved searches.</returns>
        public static List<SearchDefinition> GetMyItemsSavedSearches(ISessionContext sessionContext)
        {
            var searches = SearchController.GetSavedSearchesList("BRADALIN_MyItem#", sessionContext.LoginID(), sessionContext);
            // An empty result gets an "All" placeholder with an empty Guid, so the caller always
            // receives at least one entry.
            if (!searches.Any())
            {
                searches.Add(new SearchDefinition { Name = "All", Id = Guid.Empty });
            }

            var lastSearchId = GetLastSearch(sessionContext);
            // The starting choice is the first search whose pureName equals "all" ignoring case;
            // the index is -1 when there is none.
            var lastActive = searches.IndexOf(searches.FirstOrDefault(item => item.pureName.Equals("all", StringComparison.OrdinalIgnoreCase)));
            var roleDefaultSearch = searches.FirstOrDefault(s => s.RolesDefault != null && s.RolesDefault.Contains(sessionContext.CurrentRole()));

            // The order of priority here differs from GetMyItemsWorkspaceData: a role default
            // replaces "all", and the last used search replaces both; isDefaultMy flags are not
            // consulted.
            if (roleDefaultSearch != null)
            {
                lastActive = searches.IndexOf(roleDefaultSearch);
            }

            // The stored value "All", written by LogLastSearch for a null definition, matches no
            // Guid string, so in that case the earlier choice stands.
            var lastSearchDefault = searches.FirstOrDefault(s => string.Equals(s.Id.ToString(), lastSearchId));
            if (lastSearchDefault != null)
            {
                lastActive = searches.IndexOf(lastSearchDefault);
            }

            // Flags are cleared on every search so that only the chosen index ends up marked.
            foreach (var item in searches)
            {
                item.isDefaultMy = false;
            }

            // An index of -1 means no search matched any rule, and none is marked.
            if (lastActive != -1)
            {
                searches[lastActive].isDefaultMy = true;
            }

            // Sorting by Name happens after marking, so the flag stays with the chosen object
            // wherever it lands in the sorted list.
            return searches.OrderBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Append Item Configuration and query Layout data
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="itemConfig">item Configuration</param>
        /// <param name="getLayoutData">Function to read layout data</param>
        private static void AppendItemConfig(ISessionContext context, ItemConfig itemConfig, Func<ILayoutMetaData, object> getLayoutData)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(itemConfig.TableRef, context);
            // A missing table, an empty layout name or the built-in service request layout name
            // leaves the entry untouched, without Name or LayoutData.
            if (table == null || string.IsNullOrEmpty(itemConfig.LayoutName) || itemConfig.LayoutName == "Built-in Service Request Layout")
            {
                return;
            }

            // get the dependent table display name
            itemConfig.Name = table.DisplayName;

            var layout = Meta.Readonly.Get<ILayoutMetaData>(itemConfig.LayoutName, context);

            // A named layout that metadata cannot find throws here; GetMyItemsWorkspaceData checks
            // this in advance only for top-level ServiceReq entries.
            if (layout is null)
            {
                throw new Exception(S._S("GetWorkspaceData: Layout {0} is not found", itemConfig.LayoutName));
            }

            // The callback decides how the layout is represented for the client.
            itemConfig.LayoutData = getLayoutData(layout);
        }

        /// <summary>
        /// Gets the existed my item records.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <param name="type">The type.</param>
        /// <param name="context">The context.</param>
        /// <param name="isSelfServiceLicensed">if set to <c>true</c> [is self service licensed].</param>
        /// <param name="isServiceCatalogLicensed">if set to <c>true</c> [is service catalog licensed].</param>
        /// <returns>The existed my item records.</returns>
        public static Dictionary<string, string> GetExistedMyItemRecords(
            List<string> ids,
            string type,
            ISessionContext context,
            bool isSelfServiceLicensed,
            bool isServiceCatalogLicensed)
        {
            // An unsupported type returns null rather than an empty dictionary; a null or empty
            // type counts as supported.
            if (!IsTypeSupported(type, isSelfServiceLicensed, isServiceCatalogLicensed))
            {
                return null;
            }

            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context)
                {
                    Connection = connection,
                };

                var myItems = query.AddTable("BRADALIN_MyItem#");
                query.AddFields(myItems.TableKey, "RecId", "ParentLink_RecID");
                // Only my-item rows whose ParentLink_RecID is in the given ids are read.
                query.AddWhere(r => SQLFunctions.In(r.of[myItems.TableKey, "ParentLink_RecID"], ids), false);
                var output = new Dictionary<string, string>();
                // The result maps each parent RecID to a my-item RecId; when several my-items
                // share a parent, the RecId from the last row read is kept.
                foreach (var item in query)
                {
                    if (!output.ContainsKey(item.of[myItems, "ParentLink_RecID"].FetchString()))
                    {
                        output.Add(item.of[myItems, "ParentLink_RecID"].FetchString(), item.of[myItems, "RecId"].FetchString());
                    }
                    else
                    {
                        if (output[item.of[myItems, "ParentLink_RecID"].FetchString()] != item.of[myItems, "RecId"].FetchString())
                        {
                            output[item.of[myItems, "ParentLink_RecID"].FetchString()] = item.of[myItems, "RecId"].FetchString();
                        }
                    }
                }

                return output;
            }
        }

        /// <summary>
        /// Gets my item report template.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="dataSourceName">The data source name.</param>
        /// <param name="dataSourceType">The data source type.</param>
        /// <param name="typeSelector">The type selector.</param>
        /// <param name="external">if set to <c>true</c> external.</param>
        /// <returns>The my item report template.</returns>
        public static MyItemReportData GetMyItemReportTemplate(
            ISessionContext sessionContext,
            string dataSourceName,
            DataSourceType dataSourceType,
            string typeSelector,
            bool external = false)
        {
            var reportData = new MyItemReportData();
            // Report access comes from the current role's workspace list: a ReportManager
            // workspace enables Manager, and a ReportViewer workspace enables Viewer.
            var roleWindowOptions = Meta.Readonly.Get<IRoleWindowOptions>(sessionContext.CurrentRole(), sessionContext);

            if (roleWindowOptions != null && roleWindowOptions.Workspaces != null && roleWindowOptions.Workspaces.Count > 0)
            {
                foreach (var item in roleWindowOptions.Workspaces)
                {
                    if (item.workspaceType == "ReportManager")
                    {
                        reportData.Manager = true;
                        // For external use, a non-empty jsonConfig must contain a "Url" key, or
                        // Manager is turned back off; an empty jsonConfig leaves Manager on with
                        // no link.
                        if (external && !string.IsNullOrEmpty(item.jsonConfig))
                        {
                            var jsonConfig = JsonSerializer.Instance.Deserialize<Dictionary<string, object>>(item.jsonConfig);
                            if (jsonConfig.ContainsKey("Url"))
                            {
                                // The cast expects the deserialized "Url" value to be a string.
                                reportData.ManagerLink = (string)jsonConfig["Url"];
                            }
                            else
                            {
                                reportData.Manager = false;
                            }
                        }
                    }

                    if (item.workspaceType == "ReportViewer")
                    {
                        reportData.Viewer = true;
                        // The viewer follows the same rule: with external set and a jsonConfig
                        // lacking "Url", Viewer becomes false and no report lists are loaded
                        // below.
                        if (external && !string.IsNullOrEmpty(item.jsonConfig))
                        {
                            var jsonConfig = JsonSerializer.Instance.Deserialize<Dictionary<string, object>>(item.jsonConfig);
                            if (jsonConfig.ContainsKey("Url"))
                            {
                                reportData.ViewerLink = (string)jsonConfig["Url"];
                            }
                            else
                            {
                                reportData.Viewer = false;
                            }
                        }
                    }
                }
            }

            // part1 collects the user's own and non-global reports, part2 collects global reports
            // owned by other users, and part3 holds the default report.
            var part1 = new Dictionary<string, string>();
            var part2 = new Dictionary<string, string>();
            var part3 = new Dictionary<string, string>();
            var langId = sessionContext.LanguageId();
            var owner = sessionContext.LoginID();

            // The connection string is null when no connection parameters are returned.
            var connectionString = ODB.GetConnectionParams(sessionContext)?.ConnectionString;
            // Report lists are read only for roles that can view reports.
            if (reportData.Viewer)
            {
                using (var repo = new ReportDefinitionRepository(connectionString))
                {
                    // The default report is chosen by data source, type selector, data source
                    // type, language and current role.
                    var defaultReport = repo.GetDefault(dataSourceName, typeSelector, dataSourceType, sessionContext.LanguageId(), sessionContext.CurrentRole());
                    if (defaultReport != null)
                    {
                        part3.Add(defaultReport.RecId, defaultReport.Name);
                    }

                    var userAndLocalReports = repo.GetByUserIdAndLanguageId(owner, dataSourceName, typeSelector, dataSourceType, langId);
                    foreach (var userReport in userAndLocalReports)
                    {
                        // Only global reports owned by someone else go to part2; the user's own
                        // reports, global or not, go to part1.
                        if (userReport.IsGlobal && userReport.UserId != owner)
                        {
                            // Dictionary.Add throws if the same RecId is read twice into one part.
                            part2.Add(userReport.RecId, userReport.Name);
                        }
                        else
                        {
                            part1.Add(userReport.RecId, userReport.Name);
                        }
                    }
                }

                // Each part is assigned only when it has entries; an empty part leaves that
                // property at its initial value.
                if (part1.Count > 0)
                {
                    reportData.Parts1 = part1;
                }

                if (part2.Count > 0)
                {
                    reportData.Parts2 = part2;
                }

                if (part3.Count > 0)
                {
                    reportData.Parts3 = part3;
                }
            }

            // ViewName is set to the type selector even when the role cannot view reports.
            reportData.ViewName = typeSelector;
            return reportData;
        }

        /// <summary>
        /// Determines whether [is type supported] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="isSelfServiceLicensed">if set to <c>true</c> [is self service licensed].</param>
        /// <param name="isServiceCatalogLicensed">if set to <c>true</c> [is service catalog licensed].</param>
        /// <returns><c>true</c> if the specified type is supported; otherwise, <c>false</c>.</returns>
        private static bool IsTypeSupported(string type, bool isSelfServiceLicensed, bool isServiceCatalogLicensed)
        {
            if (string.IsNullOrEmpty(type))
            {
                // A null or empty type means no particular type was requested and is treated as
                // supported.
                return true;
            }

            // Names are compared ordinally and case-sensitively; the approval vote tracking type
            // is in both lists, so either license is enough for it, while "Incident" with only the
            // service catalog license is rejected.
            return (isSelfServiceLicensed && SupportedTypesSs.Any(element => element.Equals(type, StringComparison.Ordinal)))
                   || (isServiceCatalogLicensed && SupportedTypesSc.Any(element => element.Equals(type, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Gets all supported types.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The all supported types.</returns>
        public static List<string> GetAllSupportedTypes(ISessionContext context)
        {
            // The default handler throws, and with no search or layout callbacks no saved searches
            // or layouts are loaded.
            return GetAllSupportedTypes(context, (message) => { throw new Exception(S._S(message)); }, null, null);
        }

        public static List<string> GetAllSupportedTypes(ISessionContext context, Action<string> throwException, Func<string, string, ISessionContext, List<SearchDefinition>> getSavedSearchesList, Func<ILayoutMetaData, object> getLayoutData)
        {
            var myItemsConfig = GetMyItemsWorkspaceData(context, throwException, getSavedSearchesList, getLayoutData);
            // The supported types are the keys of the workspace's item entries, as configured for
            // the current role.
            return myItemsConfig.myItemsConfig.Keys.ToList();
        }

        /// <summary>
        /// Logs the last search.
        /// </summary>
        /// <param name="searchDefinition">The search definition.</param>
        /// <param name="context">The context.</param>
        public static void LogLastSearch(SearchDefinition searchDefinition, ISessionContext context)
        {
            // A null definition is stored as "All", which no search Id matches when defaults are
            // chosen later.
            var recId = searchDefinition != null ? searchDefinition.Id.ToString() : "All";
            using (var connection = new Connection(context))
            {
                // The value is saved per login under LastSearchKey in its own connection, apart
                // from any query connection the caller holds.
                UserOptionController.SaveDefaultOption(MyItemsController.LastSearchKey, recId, context.LoginID(), connection);
            }
        }

        /// <summary>
        /// Updates the incident.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="data">The data.</param>
        /// <param name="createExecuteAction">The create execute action.</param>
        /// <returns>A save and action response.</returns>
        public static SaveAndActionResponse UpdateIncident(ISessionContext context, IncidentData data, Func<IExecuteAction> createExecuteAction)
        {
            using (var conn = new Connection(context))
            {
                // User info supplies the owner fields of the new my-item record.
                var userInfo = UserInfoController.RetrieveUserInfoEx(context);

                using (var tran = new scObjectTransaction(context, conn))
                {
                    var result = new SaveAndActionResponse();
                    // The incident is set back to Draft with IsWorkAround false, and its subject,
                    // symptom, urgency and type are taken from data.
                    tran.Update(
                        "Incident#",
                        data.RecId,
                        new Dictionary<string, object>
                        {
                            { "IsWorkAround", false },
                            { "Subject", data.Subject },
                            { "Symptom", data.Summary },
                            { "Status", "Draft" },
                            { "Urgency", data.Urgency },
                            { "TypeOfIncident", data.Type.Name },
                            { "TypeOfIncident_Valid", data.Type.RecId },
                        },
                        result.errors);
                    // A new my-item record is inserted in the same transaction; it points to the
                    // incident through SecondParentLink_RecID and uses the type name as its
                    // category and parent type.
                    tran.Insert(
                        "BRADALIN_MyItem#",
                        new Dictionary<string, object>
                        {
                            { "Owner", userInfo.LoginId },
                            { "Owner_Valid", userInfo.Id },
                            { "Status", "Draft" },
                            { "DisplayText", data.Subject },
                            { "SecondParentLink_RecID", data.RecId },
                            { "SecondParentLink_Category", data.Type.Name },
                            { "ParentObjectType", data.Type.Name },
                            { "ParentID", data.IncidentNumber },
                        },
                        result.errors);

                    // Execute runs with errors gathered into result; the update and insert are
                    // committed only when no errors were recorded.
                    tran.Execute(result, createExecuteAction);

                    if (result.OK())
                    {
                        tran.Commit();
                    }

                    // The response is returned whether or not the transaction was committed, so
                    // callers must check its errors.
                    return result;
                }
            }
        }

        /// <summary>
        /// Adds the search filter.
        /// </summary>
        /// <param name="searchDefinition">The search definition.</param>
        /// <param name="query">The query.</param>
        /// <param name="context">The context.</param>
        public static void AddSearchFilter(SearchDefinition searchDefinition, ObjectQuery query, ISessionContext context)
        {
            // A null definition, or a Query that parses to a null list, adds no condition.
            if (searchDefinition != null)
            {
                var list = JsonObject.JsonToTypedList<SearchCondition>(searchDefinition.Query);

                if (list != null)
                {
                    // The conditions are applied to the query's first table, which every caller in
                    // this class sets up as the my-item table.
                    query.AddSearchConditionWhere("BRADALIN_MyItem#", "BRADALIN_MyItem#", null, list, query.FirstTable, context);
                }
            }
        }

        /// <summary>
        /// Submits the vote.
        /// </summary>
        /// <param name="approvalId">The approval identifier.</param>
        /// <param name="isApproved">if set to <c>true</c> [is approved].</param>
        /// <param name="denyReason">The deny reason.</param>
        /// <param name="context">The context.</param>
        /// <param name="createExecuteAction">The create execute action.</param>
        /// <exception cref="Exception"></exception>
        /// <returns>A Result.</returns>
        public static ApprovalData SubmitVote(string approvalId, bool isApproved, string denyReason, ISessionContext context, Func<IExecuteAction> createExecuteAction)
        {
            // The target status is resolved before any approval data is read, and an unknown
            // status throws immediately.
            var targetStatus = isApproved ? "Approved" : "Denied";
            var status = GetStatusRecordByName(context, targetStatus);

            if (status == null)
            {
                throw new Exception(S._S("Status {0} was not found in approval statuses list.", targetStatus));
            }

            // A vote is refused once DueDateTime is earlier than the current UTC time; an approval
            // without a due date never expires.
            var approvalData = GetApprovalData(approvalId, context);

            // check if we can vote
            if (approvalData.DueDateTime != null && approvalData.DueDateTime < DateTime.UtcNow)
            {
                throw new Exception(S._S("Approval expired. You can`t approve or deny anymore."));
            }

            var result = new SaveAndActionResponse();
            using (var conn = new Connection(context))
            {
                using (var tran = new scObjectTransaction(context, conn))
                {
                    // The status is stored by its original name and RecId; Reason is written for
                    // approvals as well as denials.
                    tran.Update(
                            "BRADALIN_ApprovalVoteTracking#",
                            approvalId,
                            new Dictionary<string, object>
                            {
                                { "Status", status.OriginalName },
                                { "Status_Valid", status.RecId },
                                { "Reason", denyReason },
                                { "VotedDateTime", DateTime.UtcNow },
                            },
                            result.errors);
                    tran.Execute(result, createExecuteAction);
                    // The update is committed only when execution reports no errors; errors are
                    // returned to the caller rather than thrown.
                    if (result.OK())
                    {
                        tran.Commit();
                    }
                }
            }

            // The returned data is built whether or not the commit happened; VotedDateTime is a
            // fresh UtcNow reading, and Error holds the trimmed error text.
            return new ApprovalData
            {
                Status = status.Name,
                Status_En = status.OriginalName,
                VotedDateTime = DateTime.UtcNow,
                Error = result.errors.GetMessageText().Trim(),
                DeniedReason = denyReason,
                Title = approvalData.Title,
                DueDateTime = approvalData.DueDateTime,
            };
        }

        /// <summary>
        /// Processes the my item data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="r">The r.</param>
        /// <param name="myItemTable">My item table.</param>
        /// <param name="templateTable">The template table.</param>
        /// <param name="serviceReqTable">The service req table.</param>
        /// <param name="myItemsConfig">My items configuration.</param>
        /// <param name="conn">The conn.</param>
        /// <param name="context">The context.</param>
        private static void ProcessMyItemData(MyItem data, Record r, ObjectTable myItemTable, ObjectTable templateTable, ObjectTable serviceReqTable, MyItemsConfig myItemsConfig, IConnection conn, ISessionContext context)
        {
            // The approval flag compares the raw ParentObjectType value from original_of with
            // "Approval Request".
            data.IsApprovalRequest = string.Equals((string)r.original_of[myItemTable, "ParentObjectType"], "Approval Request");
            data.IsServiceRequest = string.Equals(data.ParentLink_Category, "ServiceReq");
            // Note and attachment display flags come from the ServiceReq entry's service request
            // view, and each stays null when that view is not configured.
            if (data?.IsServiceRequest == true && myItemsConfig?.myItemsConfig.ContainsKey("ServiceReq") == true)
            {
                data.ShouldShowNotes = myItemsConfig?.myItemsConfig["ServiceReq"]?.serviceRequestView?.showNotes;
                data.ShouldShowAttachments = myItemsConfig?.myItemsConfig["ServiceReq"]?.serviceRequestView?.showAttachments;
            }

            // Note and attachment counts are fetched with separate calls for every row, whatever
            // its category.
            data.NotesCount = NotesController.GetNotesCount(data.ParentLink_RecID, "ServiceReq#", conn, context);
            data.AttachmentsCount = AttachsController.GetAttachmentsCount(data.ParentLink_RecID, "ServiceReq", conn, context);

            // StatusType holds the raw Status value, which GetRecent adds to the query for this
            // purpose.
            data.StatusType = r.original_of[myItemTable, "Status"].GetString();

            // Layout and table are first looked up by the primary parent's category.
            if (data.ParentLink_Category != null && myItemsConfig.myItemsConfig.ContainsKey(data.ParentLink_Category))
            {
                data.LayoutName = myItemsConfig.myItemsConfig[data.ParentLink_Category].LayoutName;
                data.ParentTableRef = myItemsConfig.myItemsConfig[data.ParentLink_Category].TableRef;
            }

            // For the secondary category, the primary layout and table are filled only when both
            // are still blank, while SecondLayoutName and SecondParentTableRef are always set.
            if (data.SecondParentLink_Category != null && myItemsConfig.myItemsConfig.ContainsKey(data.SecondParentLink_Category))
            {
                if (string.IsNullOrWhiteSpace(data.LayoutName) && string.IsNullOrWhiteSpace(data.ParentTableRef))
                {
                    data.LayoutName = myItemsConfig.myItemsConfig[data.SecondParentLink_Category].LayoutName;
                    data.ParentTableRef = myItemsConfig.myItemsConfig[data.SecondParentLink_Category].TableRef;
                }

                data.SecondLayoutName = myItemsConfig.myItemsConfig[data.SecondParentLink_Category].LayoutName;
                data.SecondParentTableRef = myItemsConfig.myItemsConfig[data.SecondParentLink_Category].TableRef;

                // A child type whose TableName contains the primary category overrides the primary
                // layout and table; for example, with a secondary "Change" entry and a primary
                // category "Task", a child whose TableName contains "Task" supplies them.
                var childItems = myItemsConfig.myItemsConfig[data.SecondParentLink_Category].SupportedChildTypes;
                if (childItems != null && childItems.Any())
                {
                    var item = data.ParentLink_Category != null ?
                        childItems.FirstOrDefault(s => s.TableName.Contains(data.ParentLink_Category)) :
                        null;
                    if (item != null)
                    {
                        data.ParentTableRef = item.TableRef;
                        data.LayoutName = item.LayoutName;
                    }
                }
            }

            // These values overwrite what Fetch set; for rows without a joined service request or
            // template they come back empty, which is why GetRecent adds fallbacks afterwards.
            data.Urgency = r.of[serviceReqTable, "Urgency"].GetString();
            data.Description = HtmlHelper.SanitizeHtmlIfAny(r.of[templateTable, "Description"].GetString());
            // The template description is always treated as plain text after sanitizing.
            data.IsHtmlDescription = false;
            data.StrIcon = r.of[templateTable, "IconName"].GetString();
            data.DeliveryCommitment = r.of[templateTable, "DeliveryCommitment"].FetchInt();
            data.IsReadOnly = r.of[serviceReqTable, "ReadOnly"].FetchBool();
            // NVL supplies 0 when no Average is joined, and the value read is then divided by 60.
            data.AverageDeliveryTime = HEAT.SelfService.Helpers.Util.NVL(r, "ServiceReqDeliveryAvgView", "Average", 0) / 60;

            // A missing due date is derived from creation time plus DeliveryCommitment minutes, so
            // a record created at 09:00 with a commitment of 90 is due at 10:30.
            if (!data.DueDateTime.HasValue && data.DeliveryCommitment.HasValue && data.CreatedDateTime.HasValue)
            {
                data.DueDateTime = data.CreatedDateTime.Value.AddMinutes(data.DeliveryCommitment.Value);
            }

            // FieldValues gets one entry per card-config entry, in config order, matching the
            // fields GetRecent added.
            data.FieldValues = new List<string>();

            if (myItemsConfig.myItemsCardConfig == null)
            {
                return;
            }

            foreach (var filter in myItemsConfig.myItemsCardConfig)
            {
                if (!string.IsNullOrEmpty(filter.Value.FieldName))
                {
                    // A non-empty datetime field is written in the invariant round-trip "o"
                    // format.
                    if (filter.Value.Type.Equals("datetime", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(r.of[myItemTable, filter.Value.FieldName].GetString()))
                    {
                        data.FieldValues.Add(r.of[myItemTable, filter.Value.FieldName].FetchDateTime().Value.ToString("o", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Other fields use the current value and fall back to the original_of
                        // value when that is empty.
                        data.FieldValues.Add(!string.IsNullOrEmpty(r.of[myItemTable, filter.Value.FieldName].GetString()) ? r.of[myItemTable, filter.Value.FieldName].GetString() : r.original_of[myItemTable, filter.Value.FieldName].GetString());
                    }
                }
                else
                {
                    // If field isn`t assigned in Config - create empty field to avoid violation of order
                    data.FieldValues.Add(" ");
                }
            }
        }
    }
}
