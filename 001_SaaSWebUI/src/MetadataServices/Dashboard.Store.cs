/*
 * Loads dashboards together with their linked parts and queues dashboard updates and deletes as
 * deferred actions. GetItems reads each dashboard row, attaches its translations and builds its
 * part list from the link table, fetching each linked part row with a query of its own. getUpdate
 * queues four steps in this order: the dashboard row update with its change log, the role-default
 * update, the translations, and a rebuild of the part links. getDelete queues the removal of the
 * links and of the dashboard row as one action. Nothing runs until the caller executes the action
 * list on a connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Dashboard;

namespace SaaS.WebUI.MetadataServices
{
    public partial class Dashboard
    {
        private const string DashboardTable = "Frs_def_dashboards";
        private const string DashboardPartLinkTable = "Frs_def_DBDashboardPart";
        private const string DashboardPartTable = "Frs_def_DashboardPart";

        private static List<Dashboard> GetItems(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string recId)
        {
            // A null or empty recId reads every dashboard; otherwise only rows whose Id matches
            // are read.
            var rows = DashboardMetadataStore.ReadRows(connection, DashboardTable, "Id", recId,
                "Id", "Name", "Description", "GroupName", "OwnerId", "Items", "RoleScope", "RefreshOnSelect", "JsonDashboard", "AutoRefresh",
                "LastModDateTime", "CreatedBy", "LastModBy");

            var dashboards = new List<Dashboard>();
            foreach (var row in rows)
            {
                var id = row.Text("Id");
                var dashboard = new Dashboard(id, row.Text("Name"), row.Text("Description"), row.Text("GroupName"), row.Text("OwnerId"),
                    row.Text("Items"), row.Text("RoleScope"), row.Flag("RefreshOnSelect"), row.Number("AutoRefresh"), row.Flag("JsonDashboard"),
                    row.Date("LastModDateTime"), row.Text("CreatedBy"), row.Text("LastModBy"));
                dashboard.localeInfo = DashboardPartDefinitionAccess.getTranslations(id, locales);
                dashboard.DashboardParts = GetDashboardPartLists(GetDBDashboardparts(connection, id), id);
                dashboards.Add(dashboard);
            }
            return dashboards;
        }

        private static List<DbDashboardPart> GetDBDashboardparts(IConnection connection, string dashboardId)
        {
            var parts = new List<DbDashboardPart>();
            // Each link row costs one more query for its part, so a dashboard with five links runs
            // six queries here: one for the links and five for the parts.
            foreach (var link in DashboardMetadataStore.ReadRows(connection, DashboardPartLinkTable, "DashboardId", dashboardId, "DashboardId", "DashboardPartId"))
            {
                var partId = link.Text("DashboardPartId");
                var part = DashboardMetadataStore.ReadRows(connection, DashboardPartTable, "RecId", partId, "RecId", "Name", "Description", "Type", "Config").FirstOrDefault();
                // A link whose part row no longer exists is skipped, and the load goes on without
                // it.
                if (part == null)
                {
                    continue;
                }

                parts.Add(new DbDashboardPart(link.Text("DashboardId"), partId, part.Text("Name"), part.Text("Description"), part.Text("Config")) { Type = part.Text("Type") });
            }
            return parts;
        }

        /// <summary>
        /// Replaces a dashboard's part links wholesale: all existing link rows are deleted, then
        /// one row is inserted per part, each with a new RecId from ODB.NewGuid.
        /// </summary>
        private static void UpdateDashboardParts(string recId, List<Action<IConnection, List<TransactionalResult>>> _actions, Dashboard d, ISessionContext _sessionContext, bool inMemoryValidator)
        {
            var commands = new List<CommandNonQuery>();
            var delete = new Delete(DashboardPartLinkTable).Where("DashboardId = " + DashboardMetadataStore.Quote(recId));
            delete.InMemoryValidator = inMemoryValidator;
            commands.Add(delete);

            // Null DashboardParts, null entries and parts without a RecId are left out, so a
            // dashboard with no usable parts ends up with no links at all.
            foreach (var part in (d.DashboardParts ?? new Dictionary<string, DashboardPart>()).Values.Where(p => p != null && !string.IsNullOrEmpty(p.RecId)))
            {
                var insert = new Insert(DashboardPartLinkTable);
                insert.InMemoryValidator = inMemoryValidator;
                insert.SetValue("RecId", ODB.NewGuid(_sessionContext.ApplicationID()));
                insert.SetValue("DashboardId", recId);
                insert.SetValue("DashboardPartId", part.RecId);
                commands.Add(insert);
            }

            // All commands share one action and run in list order, so the delete always comes
            // before the inserts. The null change-log state means the link changes get no
            // change-log entry of their own.
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, null, commands.ToArray());
        }

        public static void getUpdate(List<Action<IConnection, List<TransactionalResult>>> _actions, Dashboard d, ISessionContext _sessionContext, XElement oldXml, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            var values = DashboardPartDefinitionUpdate.ObjectToDictionary(d);
            // RoleDefault is removed from the column values because the UpdateRoleDefaults action
            // below writes the role defaults separately.
            values.Remove("RoleDefault");
            var update = new Update(DashboardTable);
            update.InMemoryValidator = inMemoryValidator;
            DashboardPartDefinitionUpdate.SetQueryValues(update, values);
            update.SetValue("LastModBy", string.IsNullOrEmpty(d.LastModBy) ? _sessionContext.LoginID() : d.LastModBy);
            // The same 2000-01-01 cut-off as for chart parts applies: an earlier LastModified
            // becomes the current UTC time.
            update.SetValue("LastModDateTime", d.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : d.LastModified);
            update.Where("Id = " + DashboardMetadataStore.Quote(d.Id));

            var state = new ChangeLogState { ToLog = true, OpType = "U", ObjectId = $"{d.Name} ({d.Id})", ObjectType = MetadataType.PortalPages.ToString(), OldXml = oldXml, NewXml = newXml, OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized() };
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, update);
            // This action is added directly rather than through AddCommand, so an exception from
            // it is not turned into a TransactionalResult here.
            _actions.Add((c, transactionalResult) => WebUI.Dashboard.DashboardController.UpdateRoleDefaults(d.Id, d.RoleDefault, c));

            DashboardPartDefinitionUpdate.AddTranslation(d.Id, d.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
            // The link rebuild is queued last, after the translation actions.
            UpdateDashboardParts(d.Id, _actions, d, _sessionContext, inMemoryValidator);
        }

        public static void getDelete(List<Action<IConnection, List<TransactionalResult>>> _actions, ISessionContext _sessionContext, string id, XElement oldXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            // The link rows are deleted before the dashboard row, both in one action, and the
            // change log is written only after both deletes succeed. The part rows themselves are
            // not deleted.
            var deleteParts = new Delete(DashboardPartLinkTable).Where("DashboardId = " + DashboardMetadataStore.Quote(id));
            deleteParts.InMemoryValidator = inMemoryValidator;
            var delete = new Delete(DashboardTable).Where("Id = " + DashboardMetadataStore.Quote(id));
            delete.InMemoryValidator = inMemoryValidator;

            var state = new ChangeLogState { ToLog = true, OpType = "D", ObjectId = "(" + id + ")", ObjectType = MetadataType.PortalPages.ToString(), OldXml = oldXml, NewXml = null, OnBusinessObject = oldXml.ReadBusinessObjectB4Pluralized() };
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, deleteParts, delete);
        }
    }
}
