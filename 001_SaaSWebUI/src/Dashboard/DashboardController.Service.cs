/*
 * Reads, saves, lists and deletes dashboard definitions, and keeps each user's favorites, default
 * dashboard and personalization as user options. ReadDashboards loads rows into DashboardRow
 * dictionaries, which getDashboard and getDashboardList turn into definitions and list items.
 * UpdateDashboard writes the row, then the role defaults, then the part links, and logs the
 * metadata XML from before and after to the change log. Id lists in options and role columns are
 * comma- or semicolon-separated strings parsed by GetIdList. Every public method here opens its
 * own connection, except GetDefaultRoleList, which uses the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using HEAT.Permissions.Controllers;
using MetaDataDefinition;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Services;
using static DataLayer.Security.Authorization;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardController
    {
        private const string FavoritesOption = "Dashboard.Favorites";
        private const string DefaultOption = "Dashboard.Default";
        /// <summary>
        /// A personalization option name is this prefix plus the dashboard id, so id 42 uses
        /// "Dashboard.Personalization.42".
        /// </summary>
        private const string PersonalizationOptionPrefix = "Dashboard.Personalization.";
        private const string DashboardPartLinkTable = "Frs_def_DBDashboardPart";
        /// <summary>
        /// Favorite and default flags on list items are sent as these strings, not as booleans.
        /// </summary>
        private const string Yes = "Yes";
        private const string No = "No";

        /// <summary>
        /// Every DashboardRow is filled from exactly these columns; asking a row for any other
        /// field gives null.
        /// </summary>
        private static readonly string[] DashboardFields =
        {
            "Id", "Name", "Description", "OwnerId", "GroupName", "RoleScope", "RoleDefault", "Layout", "Render", "Items",
            "RefreshOnSelect", "JsonDashboard", "AutoRefresh", "CreatedBy", "LastModBy", "LastModDateTime"
        };

        public static DashboardDefinition getDashboard(string Id, bool Full, bool WithParts, bool WithList, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                // An unknown id throws a localized error instead of returning null.
                DashboardRow record = ReadDashboards(connection, r => r.tf["Id"] == Id).FirstOrDefault();
                if (record == null)
                {
                    throw new Exception(S._S("Dashboard {0} was not found.", Id));
                }

                string loginId = context.LoginID();
                // Favorites are matched with List.Contains, which is case-sensitive, while the
                // default id below is compared ignoring case.
                var favorites = GetIdList(UserOptionController.GetOption(connection, FavoritesOption, loginId));
                string defaultId = UserOptionController.GetOption(connection, DefaultOption, loginId);

                // Null Layout, Render and AutoRefresh become 0, and null flags become false.
                // Personal means the dashboard has an owner. GroupId and GroupName both carry the
                // GroupName column.
                var definition = new DashboardDefinition
                {
                    Id = record.GetString("Id"),
                    Name = record.GetString("Name"),
                    Description = record.GetString("Description"),
                    OwnerId = record.GetString("OwnerId"),
                    GroupId = record.GetString("GroupName"),
                    GroupName = record.GetString("GroupName"),
                    RoleScope = record.GetString("RoleScope"),
                    RoleDefault = record.GetString("RoleDefault"),
                    Layout = record.IsNull("Layout") ? 0 : Convert.ToInt32(record.GetValue("Layout")),
                    Render = record.IsNull("Render") ? 0 : Convert.ToInt32(record.GetValue("Render")),
                    RefreshOnSelect = !record.IsNull("RefreshOnSelect") && Convert.ToBoolean(record.GetValue("RefreshOnSelect")),
                    JsonDashboard = !record.IsNull("JsonDashboard") && Convert.ToBoolean(record.GetValue("JsonDashboard")),
                    AutoRefresh = record.IsNull("AutoRefresh") ? 0 : Convert.ToInt32(record.GetValue("AutoRefresh")),
                    Favorite = favorites.Contains(Id),
                    Default = string.Equals(defaultId, Id, StringComparison.OrdinalIgnoreCase),
                    Personal = !string.IsNullOrEmpty(record.GetString("OwnerId")),
                    DashboardRights = SystemPermissionController.GetObjectSecurityRight(SystemModule.Dashboard, context, record.GetString("OwnerId"))
                };

                if (WithParts || Full)
                {
                    // The part lists are created here because ReadDashboardParts only appends to
                    // them.
                    definition.ItemsXML = record.GetString("Items");
                    definition.Items = new List<DashboardPart>();
                    definition.ChartDB = new List<ChartDBPart>();
                    definition.ObjQuery = new List<GridDBPart>();
                    definition.OtherDB = new List<OtherDBPart>();
                    ReadDashboardParts(definition, connection, context);
                }

                if (Full)
                {
                    // Only the current user's personalization is read. None gives an empty list;
                    // otherwise a single entry is returned under the option name.
                    string personalization = UserOptionController.GetOption(connection, PersonalizationOptionPrefix + Id, loginId);
                    definition.DashBrdPersonalization = personalization == null
                        ? new List<DashboardPersonalization>()
                        : new List<DashboardPersonalization> { new DashboardPersonalization { OptionName = PersonalizationOptionPrefix + Id, OptionData = personalization } };
                }

                return definition;
            }
        }

        public static void PersistUserSettings(string Id, string Definition, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                // The definition string is stored as it is, for the current login only.
                UserOptionController.SaveDefaultOption(PersonalizationOptionPrefix + Id, Definition, context.LoginID(), connection);
            }
        }

        public static DashboardDefinition UpdateDashboard(DashboardDefinition def, string appUser, ISessionContext context)
        {
            // The name is checked before any connection is opened, so a nameless definition writes
            // nothing.
            if (string.IsNullOrWhiteSpace(def.Name))
            {
                throw new ArgumentException(S._S("The dashboard needs a name."));
            }

            // A single UTC timestamp is used for the whole save.
            DateTime now = DateTime.UtcNow;
            using (var connection = new Connection(context))
            {
                // A dashboard counts as new when it has no id or when no row has its id. A
                // supplied id that is not yet stored is inserted under that id.
                bool isNew = string.IsNullOrEmpty(def.Id) || !ReadDashboards(connection, r => r.tf["Id"] == def.Id).Any();
                // The old XML must be read before any write for the change log to show the earlier
                // state.
                XElement oldXml = isNew ? null : ReadDashboardMetadata(def.Id, connection, context);
                if (isNew)
                {
                    if (string.IsNullOrEmpty(def.Id))
                    {
                        // The generated id is written back to def, so the returned definition
                        // carries it.
                        def.Id = ODB.NewGuid(context.ApplicationID());
                    }

                    using (var insert = new Insert(DashboardDefinitionTable) { Connection = connection })
                    {
                        insert.SetValue("Id", def.Id);
                        SetDashboardValues(insert, def, appUser, now);
                        // CreatedBy is set only on insert, so updates keep the original creator.
                        insert.SetValue("CreatedBy", appUser);
                        insert.Execute();
                    }
                }
                else
                {
                    // The id is copied into a plain local so the query expression captures a
                    // string rather than the definition.
                    string id = def.Id;
                    using (var update = new Update(DashboardDefinitionTable) { Connection = connection })
                    {
                        SetDashboardValues(update, def, appUser, now);
                        update.AddWhere(r => r.tf["Id"] == id);
                        update.Execute();
                    }
                }

                // This runs after the row is written, so for a non-empty role list it rewrites
                // RoleDefault with the parsed, comma-joined form.
                UpdateRoleDefaults(def.Id, def.RoleDefault, connection);
                // Null Items leaves the existing part links alone, while an empty list removes
                // them all.
                if (def.Items != null)
                {
                    UpdateDashboardPartLinks(def.Id, def.Items, connection, context);
                }

                // The new XML is read after every write. The log entry is "C" or "U", with the
                // object id in the form "name (id)".
                XElement newXml = ReadDashboardMetadata(def.Id, connection, context);
                ChangeLogger.LogChangeLog(context, connection, new ChangeLogState { ToLog = true, OpType = isNew ? "C" : "U", ObjectId = $"{def.Name.Trim()} ({def.Id})", ObjectType = MetadataType.PortalPages.ToString(), OldXml = oldXml, NewXml = newXml, OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized() });
            }

            return def;
        }

        private static void ReadDashboardParts(DashboardDefinition definition, IConnection connection, ISessionContext context)
        {
            string id = definition.Id;
            var query = new Query { Connection = connection };
            // The link table is inner-joined to the parts, then left-joined to grid settings and
            // searches, so non-grid parts still appear with null grid columns. Rows are ordered by
            // part name.
            query.AddTable(new QuerySyntax.Table(DashboardPartLinkTable, "link", null));
            query.AddJoin("link", new QuerySyntax.Table("Frs_def_DashboardPart", "dp", null), QueryJoinKind.Inner, r => r.tf["dp.RecId"] == r.tf["link.DashboardPartId"]);
            query.AddJoin("dp", new QuerySyntax.Table("Frs_def_DBPartObjGrid", "obj", null), QueryJoinKind.LeftOuter, r => r.tf["obj.DBPartId"] == r.tf["dp.RecId"]);
            query.AddJoin("obj", new QuerySyntax.Table("Frs_def_searches", "sd", null), QueryJoinKind.LeftOuter, r => r.tf["sd.Id"] == r.tf["obj.SearchId"]);
            query.AddFields("dp.RecId", "dp.Name", "dp.Type", "dp.Config", "dp.CreatedBy", "obj.GridDef", "obj.OpenInParentObject", "sd.Id", "sd.ObjectId");
            query.AddWhere(r => r.tf["link.DashboardId"] == id);
            query.AddOrderBy(r => r.tf["dp.Name"]);

            foreach (Record r in query)
            {
                string type = r.tf["dp.Type"].FetchString();
                // Each part's security right is worked out from its creator.
                definition.Items.Add(new DashboardPart(r.tf["dp.RecId"].GetString(), r.tf["dp.Name"].FetchString(), type, r.tf["dp.Config"].FetchString())
                {
                    DBPartSecurity = SystemPermissionController.GetObjectSecurityRight(SystemModule.Dashboard, context, r.tf["dp.CreatedBy"].FetchString())
                });
                // Types are compared case-sensitively with the enum names; any other type,
                // including null, goes to OtherDB.
                if (type == DashboardPartType.dashboardchartpanel.ToString())
                {
                    definition.ChartDB.Add(DashboardPartController.GetChartDBParts(r, null, context));
                }
                else if (type == DashboardPartType.dashboardobjectgrid.ToString())
                {
                    definition.ObjQuery.Add(DashboardPartController.GetGridDBPart(r, null, context));
                }
                else
                {
                    definition.OtherDB.Add(DashboardPartController.GetOtherDBParts(r, null, context));
                }
            }
        }

        private static void UpdateDashboardPartLinks(string dashboardId, List<DashboardPart> parts, IConnection connection, ISessionContext context)
        {
            // Links are replaced wholesale: every link of the dashboard is deleted and then one is
            // inserted per part.
            using (var delete = new Delete(DashboardPartLinkTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf["DashboardId"] == dashboardId);
                delete.Execute();
            }

            // Null parts and empty RecIds are skipped, and duplicates are removed ignoring case,
            // so [a, A, null, b] produces links for a and b.
            foreach (string partId in parts.Where(p => p != null && !string.IsNullOrEmpty(p.RecId)).Select(p => p.RecId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using (var insert = new Insert(DashboardPartLinkTable) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid(context.ApplicationID()));
                    insert.SetValue("DashboardId", dashboardId);
                    insert.SetValue("DashboardPartId", partId);
                    insert.Execute();
                }
            }
        }

        public static void UpdateDashboardList(string Action, string Ids, ISessionContext context)
        {
            var ids = GetIdList(Ids);
            string loginId = context.LoginID();
            using (var connection = new Connection(context))
            {
                var favorites = GetIdList(UserOptionController.GetOption(connection, FavoritesOption, loginId));
                // Action names are matched ignoring case; a null Action becomes empty and falls
                // through to the exception.
                switch ((Action ?? string.Empty).ToLowerInvariant())
                {
                    case "addfavorite":
                    case "favorite":
                        // Only ids not already present (case-sensitive) are added, and the
                        // existing order is kept.
                        favorites.AddRange(ids.Where(id => !favorites.Contains(id)));
                        break;
                    case "removefavorite":
                    case "unfavorite":
                        favorites.RemoveAll(ids.Contains);
                        break;
                    case "setdefault":
                    case "default":
                        // The first id becomes the default, and an empty id list saves null, which
                        // clears it. The return skips the favorites save below.
                        UserOptionController.SaveDefaultOption(DefaultOption, ids.FirstOrDefault(), loginId, connection);
                        return;
                    case "removedefault":
                        UserOptionController.SaveDefaultOption(DefaultOption, null, loginId, connection);
                        return;
                    default:
                        throw new ArgumentException(S._S("Unknown dashboard list action '{0}'.", Action));
                }

                // An empty favorites list is saved as null rather than an empty string.
                UserOptionController.SaveDefaultOption(FavoritesOption, favorites.Count == 0 ? null : string.Join(",", favorites), loginId, connection);
            }
        }

        public static DashboardLists getDashboardList(string user, ISessionContext context, bool everyRole = false)
        {
            // CanCreate is true whenever any rights object comes back, whatever its content.
            var rights = SystemPermissionController.GetObjectSecurityRight(SystemModule.Dashboard, context);
            var result = new DashboardLists
            {
                DBListItem = new List<DashboardListItem>(),
                Groups = getGroups(context),
                CanCreate = rights != null
            };

            using (var connection = new Connection(context))
            {
                string loginId = context.LoginID();
                var favorites = GetIdList(UserOptionController.GetOption(connection, FavoritesOption, loginId));
                string defaultId = UserOptionController.GetOption(connection, DefaultOption, loginId);
                string currentRole = context.CurrentRole();

                foreach (DashboardRow r in ReadDashboards(connection, null))
                {
                    // a user's own dashboard is its owner's; one published to roles (a JSON list or names, as CheckSettings reads it) is theirs
                    string ownerId = r.GetString("OwnerId");
                    var roles = GetIdList((r.GetString("RoleScope") ?? string.Empty).Replace("[", "").Replace("]", "").Replace("\"", ""));
                    // An owned dashboard is shown only to its owner, compared ignoring case. An
                    // unowned one is shown when everyRole is set, when it lists no roles, or when
                    // it lists the current role. Scope "A,B" with current role "b" is shown.
                    if (!string.IsNullOrEmpty(ownerId) ? !string.Equals(ownerId, user, StringComparison.OrdinalIgnoreCase) : !everyRole && roles.Count > 0 && !roles.Contains(currentRole, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string id = r.GetString("Id");
                    // A null LastModDateTime is sent as DateTime.MinValue.
                    result.DBListItem.Add(new DashboardListItem(
                        id,
                        r.GetString("Name"),
                        r.GetString("Description"),
                        r.GetString("GroupName"),
                        r.GetString("RoleScope"),
                        favorites.Contains(id) ? Yes : No,
                        string.Equals(defaultId, id, StringComparison.OrdinalIgnoreCase) ? Yes : No,
                        SystemPermissionController.GetObjectSecurityRight(SystemModule.Dashboard, context, ownerId),
                        r.GetString("CreatedBy"),
                        r.GetString("LastModBy"),
                        r.IsNull("LastModDateTime") ? DateTime.MinValue : (DateTime)r.GetValue("LastModDateTime")));
                }
            }

            return result;
        }

        public static void DeleteDashboard(string Id, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                // The XML is read before the delete, and the change log entry is written only when
                // there was metadata to log.
                XElement oldXml = ReadDashboardMetadata(Id, connection, context);
                using (var delete = new Delete(DashboardDefinitionTable) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf["Id"] == Id);
                    delete.Execute();
                }

                if (oldXml != null)
                {
                    ChangeLogger.LogChangeLog(context, connection, new ChangeLogState { ToLog = true, OpType = "D", ObjectId = "(" + Id + ")", ObjectType = MetadataType.PortalPages.ToString(), OldXml = oldXml, NewXml = null, OnBusinessObject = oldXml.ReadBusinessObjectB4Pluralized() });
                }

                // Only the calling user's favorites and personalization are cleaned up; the
                // default dashboard option is left as it is.
                string loginId = context.LoginID();
                var favorites = GetIdList(UserOptionController.GetOption(connection, FavoritesOption, loginId));
                // Remove is case-sensitive and drops only the first match, and the option is saved
                // only when something was removed.
                if (favorites.Remove(Id))
                {
                    UserOptionController.SaveDefaultOption(FavoritesOption, favorites.Count == 0 ? null : string.Join(",", favorites), loginId, connection);
                }

                // Saving null for the personalization option clears it.
                UserOptionController.SaveDefaultOption(PersonalizationOptionPrefix + Id, null, loginId, connection);
            }
        }

        public static List<TreeItem> getDashboardTree(string user, ISessionContext context)
        {
            var groups = new Dictionary<string, TreeItem>(StringComparer.OrdinalIgnoreCase);
            var result = new List<TreeItem>();
            // The tree shows the same dashboards as getDashboardList, sorted by name.
            foreach (DashboardListItem item in getDashboardList(user, context).DBListItem.OrderBy(i => i.Name))
            {
                var node = new TreeItem { Id = item.Id, Name = item.Name };
                // Items without a category go to the top level.
                if (string.IsNullOrEmpty(item.Category))
                {
                    result.Add(node);
                    continue;
                }

                TreeItem group;
                // Each category gets one group node, keyed ignoring case. Its label is translated
                // unless the default language pack is active.
                if (!groups.TryGetValue(item.Category, out group))
                {
                    group = new TreeItem { Id = item.Category, Name = context.IsDefaultLanguagePack() ? item.Category : S._S(item.Category) };
                    groups.Add(item.Category, group);
                    // A group is placed at the position of its first member, so groups and loose
                    // items stay interleaved in name order.
                    result.Add(group);
                }

                group.appendChild(node);
            }

            return result;
        }

        public static string GetDefaultRoleList(string Id, IConnection connection)
        {
            // The caller's connection is used, and null comes back when no dashboard has the id.
            DashboardRow record = ReadDashboards(connection, r => r.tf["Id"] == Id).FirstOrDefault();
            return record == null ? null : record.GetString("RoleDefault");
        }

        /// <summary>
        /// A null where reads every dashboard; results are always ordered by Name.
        /// </summary>
        private static List<DashboardRow> ReadDashboards(IConnection connection, System.Linq.Expressions.Expression<Func<Record, bool>> where)
        {
            var query = new Query { Connection = connection };
            query.AddTable(DashboardDefinitionTable);
            query.AddFields(DashboardFields);
            if (where != null)
            {
                query.AddWhere(where);
            }
            query.AddOrderBy(r => r.tf["Name"]);

            var rows = new List<DashboardRow>();
            foreach (Record r in query)
            {
                var row = new DashboardRow();
                foreach (string field in DashboardFields)
                {
                    // Database nulls are stored as null, which IsNull and GetString rely on.
                    row.Values[field] = r.tf[field].IsNull() ? null : r.tf[field].GetValue();
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// DashboardRow holds one dashboard's columns in a case-insensitive dictionary; a missing
        /// field reads the same as a null one.
        /// </summary>
        private class DashboardRow
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public bool IsNull(string field)
            {
                object value;
                return !Values.TryGetValue(field, out value) || value == null;
            }

            public object GetValue(string field)
            {
                object value;
                return Values.TryGetValue(field, out value) ? value : null;
            }

            public string GetString(string field)
            {
                object value = GetValue(field);
                // Strings are trimmed, so a stored " x " reads as "x", and every id compared here
                // uses the trimmed value.
                return value == null ? null : Convert.ToString(value).Trim();
            }
        }

        /// <summary>
        /// Shared by insert and update, this writes every editable column but not Id or CreatedBy.
        /// The name is trimmed, and GroupName falls back to GroupId.
        /// </summary>
        private static void SetDashboardValues(InsertUpdate command, DashboardDefinition def, string appUser, DateTime now)
        {
            command.SetValue("Name", def.Name == null ? null : def.Name.Trim());
            command.SetValue("Description", def.Description);
            command.SetValue("OwnerId", def.OwnerId);
            command.SetValue("GroupName", def.GroupName ?? def.GroupId);
            command.SetValue("RoleScope", def.RoleScope);
            command.SetValue("RoleDefault", def.RoleDefault);
            command.SetValue("Layout", def.Layout);
            command.SetValue("Render", def.Render);
            command.SetValue("Items", def.ItemsXML);
            command.SetValue("RefreshOnSelect", def.RefreshOnSelect);
            command.SetValue("JsonDashboard", def.JsonDashboard);
            command.SetValue("AutoRefresh", def.AutoRefresh);
            command.SetValue("LastModBy", appUser);
            command.SetValue("LastModDateTime", now);
        }

        // The dashboard as the metadata services read it (MetadataServices/Dashboard), for the change log that metadata packages carry
        private static XElement ReadDashboardMetadata(string id, IConnection connection, ISessionContext context)
        {
            // Translations of the dashboard's parts are loaded first and passed to the metadata
            // reader; null means no dashboard was found.
            var dashboard = SaaS.WebUI.MetadataServices.Dashboard.Get(connection, DashboardLocalizationController.GetTranslationsByType("Frs_def_DashboardPart", id, context, connection), id);
            return dashboard == null ? null : MetadataStandardizer.NativeToStandard(dashboard);
        }

        private static List<string> GetIdList(string ids)
        {
            // The string is split on ',' or ';' and each entry trimmed, so "a; b,,c" gives [a, b,
            // c]. Null or empty input gives an empty list.
            return string.IsNullOrEmpty(ids)
                ? new List<string>()
                : ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).ToList();
        }
    }
}
