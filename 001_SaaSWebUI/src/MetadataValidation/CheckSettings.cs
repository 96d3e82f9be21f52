/*
 * Cross-checks settings metadata read from database tables and reports every broken reference it
 * finds as a MessageLog entry instead of throwing. The checks cover role IDs, role desktop
 * workspaces against layouts and table metadata, role policies, searches, dashboards, dashboard
 * parts, grid parts and dashboard part runtime fields. Validate is the entry point: it raises
 * UpdateProgress, then appends the results of DataReferencesValidation and CheckUnusedOrgUnits, in
 * that order. Each Get* helper builds a Query on the caller's connection for one table and one set
 * of columns. FindChildUsage walks an org-unit parent map recursively to find a descendant that is
 * still in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetadataValidation
{
    [BatchModeAttriubute(BatchModeEnum.Test)]
    [BatchModeAttriubute(BatchModeEnum.Deploy)]
    public partial class CheckSettings : IValidator
    {
        /// <summary>
        /// Raised once, at the start of Validate, with BatchModeEnum.Deploy; it stays null when
        /// nothing has subscribed.
        /// </summary>
        public event UpdateMetadataValidatorRunProgressDelegate UpdateProgress;

        public CheckSettings() { }

        /// <summary>
        /// Both checks run inside one try. If DataReferencesValidation throws, its partial results
        /// are lost, because AddRange only runs after it returns. CheckUnusedOrgUnits is then
        /// skipped, and the result holds only the exception entry.
        /// </summary>
        public List<MessageLog> Validate(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection)
        {
            var loggedMessages = new List<MessageLog>();
            try
            {
                // The null check lets Validate run when no progress handler is attached.
                if (UpdateProgress != null)
                {
                    UpdateProgress(BatchModeEnum.Deploy);
                }
                loggedMessages.AddRange(DataReferencesValidation(validatorParams, sessionContext, connection));
                loggedMessages.AddRange(CheckUnusedOrgUnits(sessionContext));
            }
            catch (Exception exception)
            {
                // The exception entry names no row: BORef and the "table" parameter are empty, and
                // only the exception text is passed on as "message".
                loggedMessages.Add(new MessageLog
                {
                    BORef = "",
                    BatchMode = BatchModeEnum.Deploy,
                    MetadataType = MetaDataTypeEnum.Other,
                    MetadataSubType = MetadataSubTypeEnum.Other,
                    ExceptionMessageEnum = MessageEnum.ExceptionCaughtMessage,
                    ReplacementValues = new MessageParameters { { "table", "" }, { "message", exception.Message } }
                });
            }

            // An empty list means every check passed.
            return loggedMessages;
        }

        /// <summary>
        /// Runs independent passes in sequence, one per settings table, and appends their messages
        /// to one list. The role ID list is read once and reused by the role details, policy,
        /// search and dashboard passes. Table references are checked against
        /// validatorParams.TableMetaDatas. An empty TableMetaDatas therefore makes every non-null
        /// table reference in those passes a message.
        /// </summary>
        private IEnumerable<MessageLog> DataReferencesValidation(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection)
        {
            var loggedMessages = new List<MessageLog>();
            // Both ID lists are materialized arrays, so each Contains or Except below works in
            // memory without another database read.
            var roleIds = GetAllRolesIDs(connection);
            var roleDetailsIds = GetAllRoleDetailIDs(connection);

            // Except yields each role ID found in role details but not in the role table, once,
            // using ordinal string equality. For example, details {"A","B","B"} with roles {"A"}
            // give one message for "B". "a" against a role "A" would also be reported.
            foreach (var roleRef in roleDetailsIds.Except(roleIds))
            {
                loggedMessages.Add(new MessageLog
                {
                    BORef = "Frs_def_role_details",
                    BatchMode = BatchModeEnum.Deploy,
                    MetadataType = MetaDataTypeEnum.Settings,
                    MetadataSubType = MetadataSubTypeEnum.None,
                    TableName = "Frs_def_role_details",
                    TableIdValue = roleRef,
                    ExceptionMessageEnum = MessageEnum.RoleRefNotExistError,
                    ReplacementValues = new MessageParameters { { "role", roleRef }, { "tableRef", "Frs_def_role_details" } }
                });
            }

            // Desktops are keyed by role ID, and layouts map a layout name to the table ref it
            // belongs to.
            var roleDesktops = GetAllRoleDesktops(connection);
            var layouts = GetAllObjectLayouts(connection);

            foreach (var desktop in roleDesktops)
            {
                // The desktop definition is only deserialized when VerifyJson returns no messages,
                // so malformed JSON is reported rather than thrown.
                var validationMessages = ValidatorHelper.VerifyJson<RoleWindowOptions>(desktop.Key, desktop.Value, BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_role_desktops", "Frs_def_role_desktops");
                loggedMessages.AddRange(validationMessages);

                if (!validationMessages.Any())
                {
                    var roleWindowOptions = JsonReadWrite.JsonSerializer.Instance.Deserialize<RoleWindowOptions>(desktop.Value);
                    // Each workspace page is verified on its own. A page with invalid JSON is
                    // reported and skipped, and the remaining pages of the same desktop are still
                    // checked.
                    foreach (var page in roleWindowOptions.Workspaces)
                    {
                        var pageMessages = ValidatorHelper.VerifyJson<WorkspaceConfig>(page.tabTitle, page.jsonConfig, BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_role_desktops", "Frs_def_role_desktops");
                        loggedMessages.AddRange(pageMessages);
                        if (pageMessages.Any())
                            continue;

                        // The page JSON becomes a key/value map. Keys are tested with ContainsKey
                        // before they are indexed, so absent keys never throw here.
                        var content = JsonReadWrite.JsonObject.JsonToDictionary(page.jsonConfig);
                        // Case labels compare ordinally, so a type such as "objectworkspace" falls
                        // through to the default branch. "dashboard" pages get no check at all.
                        switch (page.workspaceType)
                        {
                            case "ObjectWorkspace":
                                // Without both an objectRef and a layout there is nothing to
                                // compare, so the page passes silently.
                                if (!content.ContainsKey("objectRef") || !content.ContainsKey("layout"))
                                    break;
                                var tableRef = content["objectRef"].ToString();
                                var layout = content["layout"].ToString();
                                // Three outcomes are possible. A known layout whose table matches
                                // objectRef case-insensitively passes. A known layout with a
                                // different table gives a mismatch message. An unknown layout
                                // falls through to the not-found message. For example, if layout
                                // "L1" belongs to "Incident", an objectRef of "incident" passes
                                // and "Change" is a mismatch.
                                if (layouts.TryGetValue(layout, out var layoutTableRef))
                                {
                                    if (tableRef.Equals(layoutTableRef, StringComparison.InvariantCultureIgnoreCase))
                                        break;
                                    loggedMessages.Add(new MessageLog
                                    {
                                        BORef = tableRef,
                                        BatchMode = BatchModeEnum.Deploy,
                                        MetadataType = MetaDataTypeEnum.BusinessObjectLayouts,
                                        MetadataSubType = MetadataSubTypeEnum.None,
                                        TableName = "Frs_def_role_desktops",
                                        TableIdValue = roleWindowOptions.RoleID,
                                        JsonIdValue = page.tabTitle,
                                        ExceptionMessageEnum = MessageEnum.Miss_mat_layout_Tableref_in_desktop,
                                        ReplacementValues = new MessageParameters { { "page", page.tabTitle }, { "role", roleWindowOptions.RoleID }, { "workspace", page.workspaceType }, { "layout", layout }, { "tableRef", tableRef } }
                                    });
                                    // Leaving the switch here keeps a mismatched layout from also
                                    // being reported as not found.
                                    break;
                                }

                                // Reached only when the layout name is absent from the layouts
                                // table.
                                loggedMessages.Add(new MessageLog
                                {
                                    BORef = tableRef,
                                    BatchMode = BatchModeEnum.Deploy,
                                    MetadataType = MetaDataTypeEnum.BusinessObjectLayouts,
                                    MetadataSubType = MetadataSubTypeEnum.None,
                                    TableName = "Frs_def_role_desktops",
                                    TableIdValue = roleWindowOptions.RoleID,
                                    JsonIdValue = page.tabTitle,
                                    ExceptionMessageEnum = MessageEnum.Layout_in_desktop_not_found,
                                    ReplacementValues = new MessageParameters { { "page", page.tabTitle }, { "role", roleWindowOptions.RoleID }, { "workspace", page.workspaceType }, { "layout", layout }, { "tableRef", tableRef } }
                                });
                                break;
                            case "dashboard":
                                break;
                            default:
                                if (content.ContainsKey("objectRef"))
                                {
                                    // tableRef is the variable declared in the ObjectWorkspace
                                    // section, because all switch sections share one scope.
                                    tableRef = content["objectRef"].ToString();
                                    // Unlike the layout check above, this uses exact,
                                    // case-sensitive != against every TableRef, so a case
                                    // difference alone produces MissmatchTableRef.
                                    if (validatorParams.TableMetaDatas.All(t => t.TableRef != tableRef))
                                    {
                                        loggedMessages.Add(new MessageLog
                                        {
                                            BORef = tableRef,
                                            BatchMode = BatchModeEnum.Deploy,
                                            MetadataType = MetaDataTypeEnum.BusinessObjectLayouts,
                                            MetadataSubType = MetadataSubTypeEnum.None,
                                            TableName = "Frs_def_role_desktops",
                                            TableIdValue = roleWindowOptions.RoleID,
                                            JsonIdValue = page.tabTitle,
                                            ExceptionMessageEnum = MessageEnum.MissmatchTableRef,
                                            ReplacementValues = new MessageParameters { { "page", page.tabTitle }, { "role", roleWindowOptions.RoleID }, { "workspace", page.workspaceType }, { "tableRef", tableRef } }
                                        });
                                    }
                                }

                                break;
                        }
                    }
                }
            }

            // Policies map a role ID to its JSON definition.
            var rolePolicies = GetAllRolePolicies(connection);
            // This VerifyJson overload checks all policies in one call and contributes the JSON
            // messages. The per-policy call below only decides whether to skip, and its messages
            // are discarded, so nothing is reported twice.
            loggedMessages.AddRange(ValidatorHelper.VerifyJson<RolePolicyMetaData>(rolePolicies, BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_role_policy", "Frs_def_role_policy"));
            foreach (var kv in rolePolicies)
            {
                var roleId = kv.Key;
                // A role's existence is checked before JSON validity, so an unknown role is
                // reported even when its definition is malformed.
                if (!roleIds.Contains(roleId))
                {
                    loggedMessages.Add(new MessageLog
                    {
                        BORef = "Frs_def_role_policy",
                        BatchMode = BatchModeEnum.Deploy,
                        MetadataType = MetaDataTypeEnum.RolePolicy,
                        MetadataSubType = MetadataSubTypeEnum.None,
                        TableName = "Frs_def_role_policy",
                        TableIdValue = roleId,
                        ExceptionMessageEnum = MessageEnum.RoleRefNotExistError,
                        ReplacementValues = new MessageParameters { { "role", roleId }, { "tableRef", "Frs_def_role_policy" } }
                    });
                }

                if (ValidatorHelper.VerifyJson<RolePolicyMetaData>(roleId, kv.Value, BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_role_policy", "Frs_def_role_policy").Any())
                    continue;

                // The null-conditional guards a null deserialization result, and a policy with no
                // Policy object has nothing further to check.
                var policy = JsonReadWrite.JsonObject.JsonToObject<RolePolicyMetaData>(kv.Value)?.Policy;
                if (policy == null)
                    continue;
                // Every BusinessObjectRights key is treated as a table ref and must equal some
                // TableRef exactly. Each key that matches none is reported.
                if (policy.BusinessObjectRights != null)
                {
                    foreach (var row in policy.BusinessObjectRights.Where(w => validatorParams.TableMetaDatas.All(a => a.TableRef != w.Key)))
                    {
                        loggedMessages.Add(new MessageLog
                        {
                            BORef = row.Key,
                            BatchMode = BatchModeEnum.Deploy,
                            MetadataType = MetaDataTypeEnum.RolePolicy,
                            MetadataSubType = MetadataSubTypeEnum.None,
                            TableName = "Frs_def_role_policy",
                            TableIdValue = roleId,
                            JsonIdValue = row.Key,
                            ExceptionMessageEnum = MessageEnum.Missmatch_bo_role,
                            ReplacementValues = new MessageParameters { { "role", roleId }, { "tableRef", row.Key } }
                        });
                    }
                }

                // Row condition keys get the same exact table-ref check, but with their own
                // message.
                if (policy.BusinessObjectRowConditions != null)
                {
                    foreach (var row in policy.BusinessObjectRowConditions.Where(w => validatorParams.TableMetaDatas.All(a => a.TableRef != w.Key)))
                    {
                        loggedMessages.Add(new MessageLog
                        {
                            BORef = row.Key,
                            BatchMode = BatchModeEnum.Deploy,
                            MetadataType = MetaDataTypeEnum.RolePolicy,
                            MetadataSubType = MetadataSubTypeEnum.None,
                            TableName = "Frs_def_role_policy",
                            TableIdValue = roleId,
                            JsonIdValue = row.Key,
                            ExceptionMessageEnum = MessageEnum.Missmatch_row_condition,
                            ReplacementValues = new MessageParameters { { "role", roleId }, { "tableRef", row.Key } }
                        });
                    }
                }
            }

            // The collection-level VerifyJson labels its messages by the "Name" column. The rows
            // are then iterated again for the reference checks.
            var searches = GetAllSearches(connection);
            loggedMessages.AddRange(ValidatorHelper.VerifyJson<SearchMetaData>(searches, "Name", BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_searches", "Frs_def_searches"));
            foreach (var search in searches)
            {
                // The definition text is read once and reused for both verification and
                // deserialization.
                var definition = search.tf["Definition"].FetchString();
                if (ValidatorHelper.VerifyJson<SearchMetaData>(search.tf["Name"].GetString(), definition, BatchModeEnum.Deploy, MetaDataTypeEnum.Settings, MetadataSubTypeEnum.Menu, "Frs_def_searches", "Frs_def_searches").Any())
                    continue;

                // Reached only after the definition has passed VerifyJson for SearchMetaData.
                var def = JsonReadWrite.JsonObject.JsonToObject<SearchMetaData>(definition);

                // ObjectId must match a TableRef exactly, or SearchTableRefNotFound is logged. The
                // role scope check below still runs either way.
                if (validatorParams.TableMetaDatas.All(a => a.TableRef != def.ObjectId))
                {
                    loggedMessages.Add(new MessageLog
                    {
                        BORef = def.ObjectId,
                        BatchMode = BatchModeEnum.Deploy,
                        MetadataType = MetaDataTypeEnum.Search,
                        MetadataSubType = MetadataSubTypeEnum.None,
                        TableName = "Frs_def_searches",
                        TableIdValue = search.tf["Id"].GetString(),
                        JsonIdValue = def.ObjectId,
                        ExceptionMessageEnum = MessageEnum.SearchTableRefNotFound,
                        ReplacementValues = new MessageParameters { { "search", search.tf["Name"].GetString() }, { "tableRef", def.ObjectId } }
                    });
                }

                var searchRoles = def.RoleScopes;
                // RoleScopes is optional, and null or empty means the search needs no role check.
                // A role listed twice and missing from the role table is reported twice.
                if (searchRoles != null && searchRoles.Count > 0)
                {
                    foreach (var role in searchRoles.Where(w => !roleIds.Contains(w)))
                    {
                        loggedMessages.Add(new MessageLog
                        {
                            BORef = "Frs_def_searches",
                            BatchMode = BatchModeEnum.Deploy,
                            MetadataType = MetaDataTypeEnum.Search,
                            MetadataSubType = MetadataSubTypeEnum.None,
                            TableName = "Frs_def_searches",
                            TableIdValue = search.tf["Id"].GetString(),
                            JsonIdValue = role,
                            ExceptionMessageEnum = MessageEnum.RoleRefNotExistError,
                            ReplacementValues = new MessageParameters { { "role", role }, { "tableRef", "Frs_def_searches" } }
                        });
                    }
                }
            }

            var dashboards = GetAllDashboards(connection);
            foreach (var dashboard in dashboards)
            {
                // RoleScope is stored as text, and a null value means the dashboard has no role
                // scope to check.
                var dashboardRoleIdString = dashboard.tf["RoleScope"].FetchString();
                if (dashboardRoleIdString != null)
                {
                    // The text is parsed by stripping brackets and double quotes, splitting on
                    // commas, trimming and dropping empty parts. For example, ["Admin", "Analyst"]
                    // yields Admin and Analyst, while [] yields nothing.
                    var dashboardRolId = dashboardRoleIdString.Replace("[", "").Replace("]", "").Replace("\"", "").Split(',').Select(r => r.Trim()).Where(r => r.Length > 0);
                    foreach (var role in dashboardRolId.Where(w => !roleIds.Contains(w)))
                    {
                        loggedMessages.Add(new MessageLog
                        {
                            BORef = "Frs_def_dashboards",
                            BatchMode = BatchModeEnum.Deploy,
                            MetadataType = MetaDataTypeEnum.Dashboard,
                            MetadataSubType = MetadataSubTypeEnum.None,
                            TableName = "Frs_def_dashboards",
                            TableIdValue = dashboard.tf["Id"].GetString(),
                            JsonIdValue = role,
                            ExceptionMessageEnum = MessageEnum.RoleRefNotExistError,
                            ReplacementValues = new MessageParameters { { "role", role }, { "tableRef", "Frs_def_dashboards" } }
                        });
                    }
                }
            }

            // A part with a null objectId is skipped. Otherwise the objectId must equal some
            // TableRef exactly.
            var dashboardParts = GetAllDashboardParts(connection);
            foreach (var dp in dashboardParts)
            {
                var objectId = dp.tf["objectId"].FetchString();
                if (objectId != null && !validatorParams.TableMetaDatas.Any(a => a.TableRef == objectId))
                {
                    loggedMessages.Add(new MessageLog
                    {
                        BORef = "Frs_def_DashboardPart",
                        BatchMode = BatchModeEnum.Deploy,
                        MetadataType = MetaDataTypeEnum.DashboardPart,
                        MetadataSubType = MetadataSubTypeEnum.None,
                        TableName = "Frs_def_DashboardPart",
                        TableIdValue = dp.tf["RecId"].GetString(),
                        JsonIdValue = objectId,
                        ExceptionMessageEnum = MessageEnum.DashboardPartRefNotFound,
                        ReplacementValues = new MessageParameters { { "name", dp.tf["Name"].GetString() }, { "tableRef", objectId } }
                    });
                }
            }

            // Grid parts point at searches by ID, so the search ID list is loaded once as an array
            // for the membership test.
            var dashboardGridParts = GetAllDashboardGridParts(connection);
            var searcheIds = GetAllSearcheIds(connection);
            foreach (var gdp in dashboardGridParts)
            {
                // Each grid part's searchId must appear among the search IDs, compared ordinally.
                if (!searcheIds.Contains(gdp.tf["searchId"].GetString()))
                {
                    var id = gdp.tf["searchId"].GetString();
                    // GridDef fills the "name" parameter, and the unmatched search ID is passed on
                    // as "id".
                    loggedMessages.Add(new MessageLog
                    {
                        BORef = "Frs_def_DBPartObjGrid",
                        BatchMode = BatchModeEnum.Deploy,
                        MetadataType = MetaDataTypeEnum.DashboardGridPart,
                        MetadataSubType = MetadataSubTypeEnum.None,
                        TableName = "Frs_def_DBPartObjGrid",
                        TableIdValue = gdp.tf["RecId"].GetString(),
                        JsonIdValue = id,
                        ExceptionMessageEnum = MessageEnum.DashboardGridPartRefNotFound,
                        ReplacementValues = new MessageParameters { { "name", gdp.tf["GridDef"].GetString() }, { "tableRef", "Frs_def_DBPartObjGrid" }, { "id", id } }
                    });
                }
            }

            // Each row's Data column holds XML whose Items/Item/runtimeField elements name fields.
            // XElement.Parse throws on malformed XML, which ends the whole run through Validate's
            // catch.
            var dashboardPartRuntimeFields = GetAllDashboardPartRuntimeFields(connection);
            foreach (var dp in dashboardPartRuntimeFields)
            {
                var runtimeFields = XElement.Parse(dp.tf["Data"].GetString()).Element("Items").Elements("Item").Elements("runtimeField");
                foreach (var runtimeField in runtimeFields)
                {
                    // Empty runtimeField elements are ignored.
                    if (!string.IsNullOrEmpty(runtimeField.Value))
                    {
                        var objectId = dp.tf["ObjectId"].GetString();
                        // When ObjectId has no table metadata, the field check is skipped without
                        // any message, because there is no field list to compare against.
                        var dpTableMetaData = validatorParams.TableMetaDatas.FirstOrDefault(w => w.TableRef == objectId);
                        // Fields is keyed by field name, so membership follows that dictionary's
                        // key comparer.
                        if (dpTableMetaData != null && !dpTableMetaData.Fields.ContainsKey(runtimeField.Value))
                        {
                            loggedMessages.Add(new MessageLog
                            {
                                BORef = "Frs_def_DashboardPart",
                                BatchMode = BatchModeEnum.Deploy,
                                MetadataType = MetaDataTypeEnum.DashboardPart,
                                MetadataSubType = MetadataSubTypeEnum.None,
                                TableName = "Frs_def_DashboardPart",
                                TableIdValue = dp.tf["RecId"].GetString(),
                                JsonIdValue = runtimeField.Value,
                                ExceptionMessageEnum = MessageEnum.DashboardPartRuntimeFieldNotFound,
                                ReplacementValues = new MessageParameters { { "name", dp.tf["Name"].GetString() }, { "field", runtimeField.Value }, { "tableRef", dpTableMetaData.TableRef } }
                            });
                        }
                    }
                }
            }

            // Messages come out in pass order: role details, desktops, policies, searches,
            // dashboards, dashboard parts, grid parts, runtime fields.
            return loggedMessages;
        }

        /// <summary>
        /// ToArray reads all RoleID values once, so callers can test membership repeatedly without
        /// another query.
        /// </summary>
        private IEnumerable<string> GetAllRolesIDs(IConnection connection)
        {
            var query = new Query() { Connection = connection };

            query.AddTables(new[] { "Frs_def_role" });
            query.AddFields(new[] { "RoleID" });
            return query.Select(key => key.tf["RoleID"].FetchString()).ToArray();
        }

        /// <summary>
        /// The result keeps duplicates, one per details row. The Except in DataReferencesValidation
        /// collapses them.
        /// </summary>
        private IEnumerable<string> GetAllRoleDetailIDs(IConnection connection)
        {
            var query = new Query() { Connection = connection };

            query.AddTables(new[] { "Frs_def_role_details" });
            query.AddFields(new[] { "RoleID" });
            return query.Select(key => key.tf["RoleID"].FetchString()).ToArray();
        }

        /// <summary>
        /// Maps each layout name to its table ref. ToDictionary throws ArgumentException on a
        /// repeated name, which would end the run through Validate's catch.
        /// </summary>
        private Dictionary<string, string> GetAllObjectLayouts(IConnection connection)
        {
            var query = new Query() { Connection = connection };
            query.AddTables(new[] { "Frs_def_businessobjectlayouts" });
            query.AddFields(new[] { "Name", "TableRef" });
            return query.ToDictionary(r => (string)r.tf["Name"], r => (string)r.tf["Tableref"]);
        }

        /// <summary>
        /// Maps role ID to policy JSON. A repeated RoleId makes ToDictionary throw, ending the run
        /// through Validate's catch.
        /// </summary>
        private Dictionary<string, string> GetAllRolePolicies(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_role_policy");
            query.AddFields("RoleId", "Definition");
            query.Connection = connection;
            return query.ToDictionary(r => (string)r.tf["RoleId"], r => (string)r.tf["Definition"]);
        }

        /// <summary>
        /// Maps role ID to desktop JSON. A repeated RoleId makes ToDictionary throw, just as in
        /// GetAllRolePolicies.
        /// </summary>
        private Dictionary<string, string> GetAllRoleDesktops(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_role_desktops");
            query.AddFields("RoleId", "Definition");
            query.Connection = connection;
            return query.ToDictionary(r => (string)r.tf["RoleId"], r => (string)r.tf["Definition"]);
        }

        /// <summary>
        /// Returns the configured Query rather than a list, and callers enumerate it and read
        /// columns through tf.
        /// </summary>
        private Query GetAllSearches(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_searches");
            query.AddFields("Id", "Name", "Definition");
            query.Connection = connection;
            return query;
        }

        /// <summary>
        /// Search IDs are returned as an array for the Contains test against grid parts.
        /// </summary>
        private IEnumerable<string> GetAllSearcheIds(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_searches");
            query.AddFields("Id");
            query.Connection = connection;
            return query.Select(rec => rec.tf["Id"].GetString()).ToArray();
        }

        /// <summary>
        /// Like GetAllSearches, this returns the configured Query, whose rows supply Id and
        /// RoleScope to the dashboard role check.
        /// </summary>
        private Query GetAllDashboards(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_dashboards");
            query.AddFields("Id", "Name", "RoleScope");
            query.Connection = connection;
            return query;
        }

        /// <summary>
        /// Supplies RecId, Name and ObjectId for the dashboard part table-reference check.
        /// </summary>
        private Query GetAllDashboardParts(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_DashboardPart");
            query.AddFields("RecId", "Name", "ObjectId");
            query.Connection = connection;
            return query;
        }

        /// <summary>
        /// Supplies RecId, SearchId and GridDef for the grid part search-reference check.
        /// </summary>
        private Query GetAllDashboardGridParts(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_DBPartObjGrid");
            query.AddFields("RecId", "SearchId", "GridDef");
            query.Connection = connection;
            return query;
        }

        /// <summary>
        /// orgUnits maps each unit's key to its parent ID. The search is depth-first over id's
        /// descendants and sets hasUsedChild as soon as one is not in unusedOrgUnits. For example,
        /// with {B:A, C:B} and unused [B], starting at A finds B unused, recurses into B, finds C
        /// used and returns true.
        /// </summary>
        private void FindChildUsage(Dictionary<string, string> orgUnits, List<string> unusedOrgUnits, string id, out bool hasUsedChild)
        {
            // Set first so the out parameter is assigned on every path, including a null, empty or
            // childless id.
            hasUsedChild = false;
            // ContainsValue is a quick test for whether id has any children at all.
            if (!string.IsNullOrEmpty(id) && orgUnits.ContainsValue(id))
            {
                foreach (var child in orgUnits.Where(org => org.Value == id))
                {
                    if (!unusedOrgUnits.Contains(child.Key))
                    {
                        hasUsedChild = true;
                        break;
                    }

                    // The recursive call overwrites hasUsedChild with the subtree's result.
                    // Breaking on true stops the search early, and false moves on to the next
                    // child.
                    FindChildUsage(orgUnits, unusedOrgUnits, child.Key, out hasUsedChild);
                    if (hasUsedChild)
                        break;
                }
            }
        }
    }
}
