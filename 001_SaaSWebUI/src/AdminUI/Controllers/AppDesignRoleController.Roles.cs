/*
 * Reads, updates, patches and deletes roles in the roles table, along with their window options,
 * branding options and access policy. GetRoleWritable is the common reader. The update and delete
 * paths call it to capture the role's standardized XML before writing, so each change-log entry
 * holds the old and new states. Methods that take an IConnection run on the caller's connection,
 * while their shorter overloads open a Connection and dispose it. The class also copies
 * saved-search and dashboard role scopes from one role to another, and lists business objects and
 * default permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.AccessRights;
using HEAT.Cache;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Exceptions;

namespace SaaS.WebUI.AdminUI.Controllers
{
    internal sealed partial class AppDesignRoleController
    {
        /// <summary>
        /// Dashboard table and the column holding its role scope. The scope is read and rewritten
        /// by CloneDashboardSettingsFromRoleToRole.
        /// </summary>
        private const string DashboardsTable = "Frs_def_dashboards";
        private const string DashboardRoleScopeField = "RoleScope";

        /// <summary>
        /// Returns null when no role row has this id. Otherwise the first matching row supplies id,
        /// name and record id, and the window options and access policy are loaded by role id on
        /// the same connection.
        /// </summary>
        public RoleData GetRoleWritable(string roleId, ISessionContext session, IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(new QuerySyntax.Table(RoleQueries.TableNames.roles, "role", null, null));
            query.AddFields(RoleQueries.QueryColumns.roleID, RoleQueries.QueryColumns.roleDisplayName, RoleQueries.QueryColumns.roleRecId);
            query.AddWhere(r => r.tf[RoleQueries.QueryColumns.roleID] == roleId);

            var row = query.Select(r => new[]
            {
                r.tf[RoleQueries.QueryColumns.roleID].FetchString(),
                r.tf[RoleQueries.QueryColumns.roleDisplayName].FetchString(),
                r.tf[RoleQueries.QueryColumns.roleRecId].FetchString()
            }).FirstOrDefault();
            if (row == null)
            {
                return null;
            }

            var role = new RoleData
            {
                RoleID = row[0],
                DisplayName = row[1],
                RecID = row[2],
                WindowOptions = Meta.Writable.Get<RoleWindowOptions>(row[0], session, connection),
                AccessPolicy = SecurityAdministration.GetRolePolicy(row[0], session, connection)
            };

            // Branding is looked up by the window options' BrandingID. If there is no id, or
            // nothing is stored for it, empty branding options are built instead. A role with
            // BrandingID "Blue" and no stored branding gets empty options with id "Blue"; a role
            // with no id gets "Default".
            var brandingId = role.WindowOptions?.BrandingID;
            if (!string.IsNullOrEmpty(brandingId))
            {
                role.BrandingOptions = Meta.Writable.Get<BrandingOptions>(brandingId, session, connection);
            }
            if (role.BrandingOptions == null)
            {
                role.BrandingOptions = GetEmptyBrandingOptions(null, null, null, session);
                role.BrandingOptions.BrandingID = string.IsNullOrEmpty(brandingId) ? "Default" : brandingId;
            }
            return role;
        }

        /// <summary>
        /// True when at least one roles row has this RoleID.
        /// </summary>
        public bool RoleExists(string roleId, IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(RoleQueries.TableNames.roles);
            query.AddFields("RoleID");
            query.AddWhere(r => r.tf["RoleID"] == roleId);
            return query.Select(r => r.tf["RoleID"].FetchString()).Any();
        }

        /// <summary>
        /// Runs on its own connection and returns the first matching RecId, or null when there is
        /// none.
        /// </summary>
        public string GetRoleRecId(string roleId, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var query = new Query { Connection = connection };
                query.AddTable(RoleQueries.TableNames.roles);
                query.AddFields("RecId");
                query.AddWhere(r => r.tf["RoleID"] == roleId);
                return query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
            }
        }

        public EditorRoleData GetEditorRoleData(string roleId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return GetEditorRoleData(roleId, sessionContext, connection);
            }
        }

        /// <summary>
        /// A null connection is routed to the overload that opens one. A missing role throws a
        /// UserInterfaceException rather than returning null.
        /// </summary>
        public EditorRoleData GetEditorRoleData(string roleId, ISessionContext sessionContext, IConnection connection)
        {
            if (connection == null)
            {
                return GetEditorRoleData(roleId, sessionContext);
            }

            var role = GetRoleWritable(roleId, sessionContext, connection);
            if (role == null)
            {
                throw new UserInterfaceException(S._E("Role {0} does not exist.", roleId));
            }

            // Permissions start from the defaults for a new role. A stored policy replaces them,
            // and its module rights are merged through the module security registry.
            var permissions = GetNewRolePermissionData(connection, sessionContext);
            if (role.AccessPolicy != null)
            {
                permissions.policy = role.AccessPolicy;
                if (permissions.policy.ModuleRights != null)
                {
                    permissions.policy.ModuleRights = new ModuleSecurityRegistry(sessionContext).GetCombinedData(permissions.policy.ModuleRights, true);
                }
            }

            return new EditorRoleData
            {
                RecID = role.RecID,
                RoleID = role.RoleID,
                DisplayName = role.DisplayName,
                WindowOptions = role.WindowOptions,
                BrandingOptions = role.BrandingOptions,
                Permissions = permissions,
                SystemPermissionsInfo = new ModuleSecurityRegistry(sessionContext).GetModulesInfo(null),
                MspUpgrade = Authorization.MspUpgrade(sessionContext),
                HiddenTabs = role.WindowOptions?.Workspaces?.Where(w => !w.tabVisible).Select(w => w.tabTitle).ToList() ?? new List<string>()
            };
        }

        public void UpdateRole(RoleData role, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                UpdateRole(role, session, connection);
            }
        }

        /// <summary>
        /// WindowOptions must be non-null, because WriteRole and the branding check dereference it.
        /// The old XML is captured before any write so the change log can compare before and after.
        /// The role row is stamped with the current UTC time.
        /// </summary>
        public void UpdateRole(RoleData role, ISessionContext session, IConnection connection)
        {
            ValidateRole(role, session);

            if (!RoleExists(role.RoleID, connection))
            {
                throw new ArgumentException(string.Format(S._S("Role {0} does not exist."), role.RoleID));
            }

            var roleChangeLogger = new RoleChangeLogger(session.LoginID(), session.SessionId(), role.RoleID, role.DisplayName, connection);
            XElement oldStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(role.RoleID, session, connection));

            WriteRole(role, session, connection, DateTime.UtcNow);
            // Branding is saved only when options are supplied and the role's BrandingID is not
            // "Default" (case-insensitive).
            if (role.BrandingOptions != null && !string.Equals(role.WindowOptions.BrandingID, "Default", StringComparison.OrdinalIgnoreCase))
            {
                role.BrandingOptions = SaveBranding(role.BrandingOptions, session, connection);
            }
            // The stored window options replace the caller's copy, so the role object reflects
            // what was written.
            role.WindowOptions = Meta.Writable.Update(role.WindowOptions, session, connection);
            if (role.AccessPolicy != null)
            {
                SecurityAdministration.SetRolePolicy(role.RoleID, role.AccessPolicy, session, connection);
            }

            // Must follow every write, because LogRoleUpdate re-reads the role to build the new
            // XML.
            LogRoleUpdate(role.RoleID, oldStandardXml, session, connection);
            roleChangeLogger.LogUpdate();
        }

        /// <summary>
        /// Unlike UpdateRole, a missing role is reported as a TransactionalError entry in the
        /// returned list instead of an exception. A successful patch returns an empty list.
        /// </summary>
        public IEnumerable<TransactionalResult> PatchUpdateRole(RoleData role, ISessionContext session, IConnection outerConnection = null)
        {
            var result = new List<TransactionalResult>();
            ValidateRole(role, session);

            // A connection created here is disposed in the finally block. A caller's connection is
            // left open for the caller to manage.
            IConnection connection = outerConnection ?? new Connection(session);
            try
            {
                if (!RoleExists(role.RoleID, connection))
                {
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format(S._S("Role {0} does not exist."), role.RoleID)));
                    return result;
                }

                var roleChangeLogger = new RoleChangeLogger(session.LoginID(), session.SessionId(), role.RoleID, role.DisplayName, connection);
                XElement oldStandardXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(role.RoleID, session, connection));

                role.WindowOptions.RoleID = role.RoleID;
                // The role row takes its LastModDateTime from the incoming window options'
                // LastModified, not the current time.
                WriteRole(role, session, connection, role.WindowOptions.LastModified);
                if (role.BrandingOptions != null && !string.Equals(role.WindowOptions.BrandingID, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    role.BrandingOptions = PatchSaveBranding(role.BrandingOptions, session, connection);
                }
                role.WindowOptions = Meta.Writable.PatchUpdate(role.WindowOptions, session, connection);
                if (role.AccessPolicy != null)
                {
                    SecurityAdministration.SetRolePolicy(role.RoleID, role.AccessPolicy, session, connection);
                }

                LogRoleUpdate(role.RoleID, oldStandardXml, session, connection);
                roleChangeLogger.LogUpdate();
            }
            finally
            {
                if (outerConnection == null) { connection.Dispose(); }
            }
            return result;
        }

        public void DeleteRole(string roleId, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                DeleteRole(roleId, session, connection);
            }
        }

        /// <summary>
        /// Throws if the role is missing, or if it matches the session's current role
        /// case-insensitively. The old XML is taken from the loaded role before anything is
        /// deleted.
        /// </summary>
        public void DeleteRole(string roleId, ISessionContext session, IConnection connection)
        {
            var role = GetRoleWritable(roleId, session, connection);
            if (role == null)
            {
                throw new ArgumentException(string.Format(S._S("Role {0} does not exist."), roleId));
            }
            if (string.Equals(roleId, session.CurrentRole(), StringComparison.OrdinalIgnoreCase))
            {
                throw new UserInterfaceException(S._E("The role you are logged in with cannot be deleted."));
            }

            var roleChangeLogger = new RoleChangeLogger(session.LoginID(), session.SessionId(), role.RoleID, role.DisplayName, connection);
            XElement oldStandardXml = MetadataStandardizer.NativeToStandard(role);

            // Window options and their branding are removed only when the role has window options.
            // The policy and the role row are always deleted.
            if (role.WindowOptions != null)
            {
                Meta.Writable.Delete<RoleWindowOptions>(roleId, session, connection);
                DeleteBrandingById(role.WindowOptions.BrandingID, session, connection);
            }
            SecurityAdministration.DeleteRolePolicy(roleId, session, connection);

            var delete = new global::DataLayer.Delete(RoleQueries.TableNames.roles) { Connection = connection };
            delete.AddWhere(r => r.tf["RoleID"] == roleId);
            delete.Execute();

            // The delete is logged with op type "D" and no new XML.
            var changes = new Dictionary<string, ChangeLogState>
            {
                {
                    roleId,
                    new ChangeLogState
                    {
                        ToLog = true,
                        OpType = "D",
                        ObjectId = roleId,
                        ObjectType = MetadataType.Desktop.ToString(),
                        OldXml = oldStandardXml,
                        NewXml = null
                    }
                }
            };
            ChangeLogger.LogChangeLog(session, connection, changes);
            roleChangeLogger.LogDelete();
        }

        /// <summary>
        /// Copies only BrandingID onto the stored window options and saves them. Does nothing when
        /// no options are stored for that role.
        /// </summary>
        private void UpdateRoleBrandingID(ISessionContext sessionContext, RoleWindowOptions windowOptions, IConnection connection)
        {
            var stored = Meta.Writable.Get<RoleWindowOptions>(windowOptions.RoleID, sessionContext, connection);
            if (stored == null)
            {
                return;
            }
            stored.BrandingID = windowOptions.BrandingID;
            Meta.Writable.Update(stored, sessionContext, connection);
        }

        /// <summary>
        /// Copies the UI flags and the self-service role settings onto the stored branding. Stored
        /// UiOptions are kept when the incoming value is null. Does nothing when no branding is
        /// stored under that id.
        /// </summary>
        private void ApplyFix_UpdateBrandingUIOptions(ISessionContext sessionContext, IConnection connection, BrandingOptions brandingOptions)
        {
            var stored = Meta.Writable.Get<BrandingOptions>(brandingOptions.BrandingID, sessionContext, connection);
            if (stored == null)
            {
                return;
            }
            stored.UiOptions = brandingOptions.UiOptions ?? stored.UiOptions;
            stored.EnableNewUI = brandingOptions.EnableNewUI;
            stored.EnableMobileAnalystUI = brandingOptions.EnableMobileAnalystUI;
            stored.EnableNewSSLandingPage = brandingOptions.EnableNewSSLandingPage;
            stored.SelfServiceRole = brandingOptions.SelfServiceRole;
            stored.SSExtendedRole = brandingOptions.SSExtendedRole;
            Meta.Writable.Update(stored, sessionContext, connection);
        }

        /// <summary>
        /// Adds toRole to each saved search scoped to fromRole that is not already scoped to
        /// toRole, matching case-insensitively. The read-only list picks the searches, and a
        /// writable copy is loaded to change each one.
        /// </summary>
        private void CloneSavedSearchesDataFromRoleToRole(string fromRole, string toRole, ISessionContext sessionContext, IConnection connection)
        {
            foreach (var search in Meta.Readonly.GetAll<ISearchMetaData>(sessionContext))
            {
                if (search.RoleScopes == null
                    || !search.RoleScopes.Contains(fromRole, StringComparer.OrdinalIgnoreCase)
                    || search.RoleScopes.Contains(toRole, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                var writable = Meta.Writable.Get<SearchMetaData>(search.Id, sessionContext, connection);
                if (writable == null)
                {
                    continue;
                }
                writable.RoleScopes.Add(toRole);
                Meta.Writable.Update(writable, sessionContext, connection);
            }
        }

        private void CloneDashboardSettingsFromRoleToRole(string fromRole, string toRole, IConnection connection, ISessionContext sessionContext)
        {
            var query = new Query { Connection = connection };
            query.AddTable(DashboardsTable);
            query.AddFields("Id", DashboardRoleScopeField);
            // All id/scope pairs are materialized before any update runs.
            var dashboards = query.Select(r => new KeyValuePair<string, string>(r.tf["Id"].FetchString(), r.tf[DashboardRoleScopeField].FetchString())).ToList();

            foreach (var dashboard in dashboards)
            {
                if (string.IsNullOrEmpty(dashboard.Value))
                {
                    continue;
                }
                // a role scope is a JSON list of roles or a plain role name (as the dashboard editor stores it; CheckSettings reads both)
                var roles = dashboard.Value.Replace("[", "").Replace("]", "").Replace("\"", "").Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
                // Only scopes that include fromRole and lack toRole are rewritten. Cloning from
                // "Admin" to "Manager" turns "Admin" into ["Admin","Manager"], and
                // ["Admin","Analyst"] into ["Admin","Analyst","Manager"]. Either way the result is
                // written back as JSON.
                if (!roles.Contains(fromRole, StringComparer.OrdinalIgnoreCase) || roles.Contains(toRole, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                roles.Add(toRole);
                var dashboardId = dashboard.Key;
                var update = new global::DataLayer.Update(DashboardsTable) { Connection = connection };
                update.SetValue(DashboardRoleScopeField, JsonReadWrite.JsonObject.ObjectToJson(roles));
                update.AddWhere(r => r.tf["Id"] == dashboardId);
                update.Execute();
            }
        }

        /// <summary>
        /// Table refs read straight from Bradalin_def_tables, with empty values dropped.
        /// </summary>
        private static List<string> GetBusinessObjects(IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable("Bradalin_def_tables");
            query.AddFields("TableRef");
            return query.Select(r => r.tf["TableRef"].FetchString()).Where(t => !string.IsNullOrEmpty(t)).ToList();
        }

        /// <summary>
        /// Case-insensitive set of every table ref in the brief table metadata.
        /// </summary>
        private static HashSet<string> GetBusinessObjectNames(ISessionContext context)
        {
            return new HashSet<string>(
                Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context).Select(t => t.TableRef),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Delegates to AppDesignCtrl with a null second argument and returns a materialized list.
        /// </summary>
        public IEnumerable<string[]> GetAllBusinessObjects(ISessionContext context)
        {
            return AppDesignCtrl.GetAllBusinessObjects(context, null).ToList();
        }

        public IEnumerable<string[]> GetDefaultPermissionList(ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(DefaultPermissionQueries.TableName);
                query.AddFields(DefaultPermissionQueries.Columns.field_TopLevelTab, DefaultPermissionQueries.Columns.tableRefs);
                // ToList runs inside the using block, so the query finishes before the connection
                // is disposed. Each row is [top-level tab, comma-separated table refs].
                return query.Select(r => new[]
                {
                    r.tf[DefaultPermissionQueries.Columns.field_TopLevelTab].FetchString(),
                    r.tf[DefaultPermissionQueries.Columns.tableRefs].FetchString()
                }).ToList();
            }
        }

        public DefaultPermissionModel GetDefaultPermissionListById(ISessionContext context, string id)
        {
            // The id is matched case-insensitively against the first column, and null is returned
            // when nothing matches.
            var row = GetDefaultPermissionList(context).FirstOrDefault(r => string.Equals(r[0], id, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                return null;
            }
            return new DefaultPermissionModel
            {
                Id = row[0],
                TableRefs = (row[1] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList()
            };
        }

        /// <summary>
        /// Points the window options at the role, writes DisplayName and LastModDateTime to the
        /// role row, then records the display name in the translation table for the session's
        /// application.
        /// </summary>
        private void WriteRole(RoleData role, ISessionContext session, IConnection connection, DateTime lastModified)
        {
            role.WindowOptions.RoleID = role.RoleID;
            var roleId = role.RoleID;
            var update = new global::DataLayer.Update(RoleQueries.TableNames.roles) { Connection = connection };
            update.SetValue("DisplayName", role.DisplayName);
            update.SetValue("LastModDateTime", lastModified);
            update.AddWhere(r => r.tf["RoleID"] == roleId);
            update.Execute();
            InsertRoleDesktopDisplayNameInTranslationTable(string.Empty, role.RoleID, role.DisplayName, connection, session.ApplicationID());
        }

        /// <summary>
        /// Logs an update ("U") whose new XML comes from re-reading the role on the same
        /// connection. Calling it before the writes would log identical old and new states.
        /// </summary>
        private void LogRoleUpdate(string roleId, XElement oldStandardXml, ISessionContext session, IConnection connection)
        {
            var changes = new Dictionary<string, ChangeLogState>
            {
                {
                    roleId,
                    new ChangeLogState
                    {
                        ToLog = true,
                        OpType = "U",
                        ObjectId = roleId,
                        ObjectType = MetadataType.Desktop.ToString(),
                        OldXml = oldStandardXml,
                        NewXml = MetadataStandardizer.NativeToStandard(GetRoleWritable(roleId, session, connection))
                    }
                }
            };
            ChangeLogger.LogChangeLog(session, connection, changes);
        }
    }
}
