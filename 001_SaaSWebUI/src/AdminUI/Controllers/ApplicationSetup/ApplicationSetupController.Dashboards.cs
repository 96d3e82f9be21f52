/*
 * Setup actions for dashboards. They rename a part on the change dashboard, list
 * configuration-item types derived from the "CI#" base table, and read or write the self-service
 * default dashboard id. That id is kept in the state table under "page", "selfservice-dashboard"
 * and key "default".
 */
using System;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Dashboard.Definition;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    static partial class ApplicationSetupController
    {
        private const string ConfigurationItemBaseTableRef = "CI#";
        private const string SelfServiceDashboardStateInstance = "selfservice-dashboard";

        /// <summary>
        /// Names that are empty or only whitespace are rejected before anything is looked up.
        /// </summary>
        public static ChangeDashboardPart RenameChangeDashboardPart(string id, string newName, ISessionContext ctx)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentException("The dashboard part name cannot be empty.", nameof(newName));
            }

            using (var conn = new Connection(ctx))
            {
                // A part stored as a state object, keyed by the ChangeDashboardPart type name and
                // id, is renamed there first. Its result has selected false and takes its type
                // from the "type" entry when one exists.
                StateObject state = StateTableHelper.GetObject(conn, typeof(ChangeDashboardPart).FullName, id);
                if (state != null)
                {
                    state.Title = newName;
                    StateTableHelper.SaveObject(conn, state);
                    return new ChangeDashboardPart
                    {
                        id = id,
                        title = newName,
                        parentId = state.ParentId,
                        selected = false,
                        standard = true,
                        type = state.ContainsKey("type") ? Convert.ToString(state["type"]) : null
                    };
                }
            }

            // Otherwise the part is looked up by RecId in the change dashboard definition and the
            // whole definition is saved. A missing part throws, and a renamed part is returned
            // with selected true.
            DashboardDefinition def = DashboardController.getDashboard(GetChangeDasboardID(ctx), true, true, true, ctx);
            var part = def.Items.FirstOrDefault(i => i.RecId == id);
            if (part == null)
            {
                throw new ApplicationException(string.Format("Dashboard part {0} was not found.", id));
            }

            part.Name = newName;
            DashboardController.UpdateDashboard(def, ctx.LoginID(), ctx);
            return new ChangeDashboardPart { id = id, title = newName, selected = true, standard = true, type = part.Type };
        }

        public static object LoadChangeConfigurationItems(ISessionContext ctx)
        {
            // Returns an empty array when "CI#" has no metadata or is not a group base. Otherwise
            // its derived types are sorted by display name, and the designer name serves as the
            // title when the display name is empty.
            var baseTable = Meta.Readonly.Get<ITableMetaData>(ConfigurationItemBaseTableRef, ctx);
            if (baseTable == null || !baseTable.IsGroupBase())
            {
                return new object[0];
            }

            return baseTable.GetDerivedTypes(ctx)
                .OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(t => new
                {
                    tableRef = t.TableRef,
                    title = string.IsNullOrEmpty(t.DisplayName) ? t.DesignerName : t.DisplayName,
                    changeControl = t.IsInChangeControl
                })
                .ToList();
        }

        public static object GetSelfServiceDashboards(ISessionContext ctx)
        {
            // the self-service default is picked among the dashboards published to any role, not to the administrator's only
            var lists = DashboardController.getDashboardList(ctx.LoginID(), ctx, true);
            // Null when no default is stored, or when the stored value is not a string.
            string defaultId;
            using (var conn = new Connection(ctx))
            {
                defaultId = StateTableHelper.GetValue(conn, "page", SelfServiceDashboardStateInstance, "default") as string;
            }

            return new
            {
                dashboards = lists.DBListItem,
                defaultId = defaultId
            };
        }

        /// <summary>
        /// Overwrites any stored self-service default with dashId.
        /// </summary>
        public static void SetSelfServiceDefaultDashboard(ISessionContext ctx, string dashId)
        {
            using (var conn = new Connection(ctx))
            {
                StateTableHelper.SetValue(conn, "page", SelfServiceDashboardStateInstance, "default", dashId);
            }
        }
    }
}
