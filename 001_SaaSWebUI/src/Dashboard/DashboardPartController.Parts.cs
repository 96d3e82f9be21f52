/*
 * Reads, saves and deletes dashboard parts kept as rows of one dashboard part table, with object
 * grid parts also keeping one companion row in a grid table keyed by the part's RecId. Every
 * operation on an existing part starts with ReadPart, which throws when the RecId is unknown.
 * Every write first passes CheckDashboardPartSecurity against the stored creator, then
 * CheckPartName, before the insert or update runs. Save and delete open one connection and issue
 * all of their statements through it. Read results come back as dictionaries, string lists or part
 * model objects for the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.Permissions.Controllers;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.MetadataServices;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardPartController
    {
        private const string DashboardPartTable = "Bradalin_def_DashboardPart";
        private const string ObjectGridTable = "Bradalin_def_DBPartObjGrid";

        /// <summary>
        /// Columns read whenever a whole part row is needed; the part models are built from these
        /// keys, so a column missing here reads as absent.
        /// </summary>
        private static readonly string[] DashboardPartColumns = { "RecId", "Name", "Description", "Type", "Config", "Data", "ObjectId", "CreatedBy" };

        /// <summary>
        /// Throws when any other part already carries this name; a row whose RecId equals id,
        /// compared ignoring case, is the part itself and does not count. For example, saving part
        /// A under its current name finds only row A and passes, while a new part gets a fresh
        /// GUID, so any existing row with that name fails.
        /// </summary>
        private static void CheckPartName(string title, string id, IConnection connection)
        {
            var duplicate = DashboardMetadataStore.ReadRows(connection, DashboardPartTable, "Name", title, "RecId")
                .Any(row => !string.Equals(row.Text("RecId"), id, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
            {
                throw new UserInterfaceException(S._E("Dashboard part with name '{0}' already exists", title));
            }
        }

        /// <summary>
        /// Returns the first row matching the RecId with all part columns, or throws a user-facing
        /// error, so callers never receive null.
        /// </summary>
        private static Dictionary<string, object> ReadPart(string id, IConnection connection)
        {
            var row = DashboardMetadataStore.ReadRows(connection, DashboardPartTable, "RecId", id, DashboardPartColumns).FirstOrDefault();
            if (row == null)
            {
                throw new UserInterfaceException(S._E("Dashboard part {0} is not found", id));
            }
            return row;
        }

        public static List<string> LoadChart(string id, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var row = ReadPart(id, connection);
                // The list is positional (name, config, data, object id), so callers read the
                // values by index and the order must stay fixed.
                return new List<string> { row.Text("Name"), row.Text("Config"), row.Text("Data"), row.Text("ObjectId") };
            }
        }

        public static object GetGridConfigAndRelatedObjects(string recId, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var row = ReadPart(recId, connection);
                var objectId = row.Text("ObjectId");
                return new Dictionary<string, object>
                {
                    { "RecId", recId },
                    { "Name", row.Text("Name") },
                    { "Config", row.Text("Config") },
                    { "ObjectId", objectId },
                    { "Fields", string.IsNullOrEmpty(objectId) ? null : BusinessObjectFields(objectId, session) }
                };
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when no table metadata exists for the object id; each
        /// entry is a two-item array of field key and display name.
        /// </summary>
        private static List<string[]> BusinessObjectFields(string objectId, ISessionContext session)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(objectId, session);
            if (table == null)
            {
                return new List<string[]>();
            }
            return table.Fields.Select(f => new[] { f.Key, f.Value.DisplayName }).ToList();
        }

        public static void updatePivotGridData(string id, string title, string config, string association, ISessionContext session)
        {
            // Passing null data keeps the stored Data column, since UpdatePart writes Data only
            // when it is non-null.
            UpdatePart(id, title, config, null, association, session);
        }

        public static void UpdateChart(string id, string title, string config, string data, string association, ISessionContext session)
        {
            UpdatePart(id, title, config, data, association, session);
        }

        /// <summary>
        /// The order matters: ReadPart fails for an unknown id before anything else runs, the
        /// security check needs the stored creator, and the name check runs before the update so a
        /// clash leaves the row unchanged.
        /// </summary>
        private static void UpdatePart(string id, string title, string config, string data, string association, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var row = ReadPart(id, connection);
                CheckDashboardPartSecurity(session, row.Text("CreatedBy"));
                CheckPartName(title, id, connection);

                var update = new Update(DashboardPartTable) { Connection = connection };
                update.SetValue("Name", title);
                update.SetValue("Config", config);
                if (data != null)
                {
                    update.SetValue("Data", data);
                }
                // The association is written on every update, so the caller must resend the
                // current object id to keep it.
                update.SetValue("ObjectId", association);
                update.SetValue("LastModBy", session.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == id);
                update.Execute();
            }
        }

        /// <summary>
        /// Returns the parts tied to the given object; an empty reqType keeps every type, otherwise
        /// only types equal to it ignoring case. Each part gets the rights the current session
        /// holds over its creator's parts, and the list is sorted by name in the current culture
        /// ignoring case.
        /// </summary>
        public static List<DashboardPart> GetDashboardParts(string reqType, string associatedObject, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                return DashboardMetadataStore.ReadRows(connection, DashboardPartTable, "ObjectId", associatedObject, DashboardPartColumns)
                    .Where(row => string.IsNullOrEmpty(reqType) || string.Equals(row.Text("Type"), reqType, StringComparison.OrdinalIgnoreCase))
                    .Select(row => new DashboardPart(row.Text("RecId"), row.Text("Name"), row.Text("Type"), row.Text("Config"))
                    {
                        DBPartSecurity = SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, session, row.Text("CreatedBy"))
                    })
                    .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
        }

        public static List<string[]> GetObjectList(string type, ISessionContext session)
        {
            // Only the type "sendemail", in any letter case, takes the send-email list; every
            // other value gets the general object list.
            return string.Equals(type, "sendemail", StringComparison.OrdinalIgnoreCase) ? GetObjectListForSendEmail(session) : GetObjectList(session);
        }

        /// <summary>
        /// An empty RecId means a new part with a fresh GUID; otherwise the existing row must exist
        /// and pass the security check against its creator. Creation fields are written only on
        /// insert. The grid row is then deleted and inserted again, so after a save the part has
        /// exactly one grid row, reusing ObjectGridId when one is given. The id is written back to
        /// gridPart so the caller learns the RecId of a new part.
        /// </summary>
        public static void SaveGridDbPart(ObjGridPart gridPart, List<FieldTranslation> fieldTranslation, string type, ISessionContext session)
        {
            var isNew = string.IsNullOrEmpty(gridPart.RecId);
            var id = isNew ? ODB.NewGuid(session.ApplicationID()) : gridPart.RecId;
            var now = DateTime.UtcNow;
            var user = session.LoginID();
            using (var connection = new Connection(session))
            {
                if (isNew)
                {
                    // A new part has no creator yet, so security is checked with a null creator.
                    CheckDashboardPartSecurity(session, null);
                }
                else
                {
                    CheckDashboardPartSecurity(session, ReadPart(id, connection).Text("CreatedBy"));
                }
                CheckPartName(gridPart.Name, id, connection);

                InsertUpdate part = isNew ? (InsertUpdate)new Insert(DashboardPartTable) : new Update(DashboardPartTable);
                part.Connection = connection;
                if (isNew)
                {
                    part.SetValue("RecId", id);
                    part.SetValue("CreatedBy", user);
                    part.SetValue("CreatedDateTime", now);
                }
                part.SetValue("Name", gridPart.Name);
                part.SetValue("Description", gridPart.Description);
                part.SetValue("ObjectId", gridPart.ObjectId);
                part.SetValue("Type", type);
                part.SetValue("Config", gridPart.Config);
                part.SetValue("LastModBy", user);
                part.SetValue("LastModDateTime", now);
                if (!isNew)
                {
                    ((Update)part).AddWhere(r => r.tf["RecId"] == id);
                }
                part.Execute();

                // Deleting before inserting replaces the grid settings rather than adding a second
                // grid row for the same part.
                var delete = new Delete(ObjectGridTable) { Connection = connection };
                delete.AddWhere(r => r.tf["DBPartId"] == id);
                delete.Execute();

                var grid = new Insert(ObjectGridTable) { Connection = connection };
                grid.SetValue("RecId", string.IsNullOrEmpty(gridPart.ObjectGridId) ? ODB.NewGuid(session.ApplicationID()) : gridPart.ObjectGridId);
                grid.SetValue("DBPartId", id);
                grid.SetValue("SearchId", gridPart.SearchId);
                grid.SetValue("GridDef", gridPart.GridDef);
                grid.SetValue("OpenInParentObject", gridPart.OpenInParentObject);
                grid.Execute();
            }
            gridPart.RecId = id;
        }

        public static ObjGridPart GetGridDBPart(string id, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var row = ReadPart(id, connection);
                // A part without a grid row still loads: the grid values are read from an empty
                // dictionary instead of failing.
                var grid = DashboardMetadataStore.ReadRows(connection, ObjectGridTable, "DBPartId", id, "RecId", "SearchId", "GridDef", "OpenInParentObject").FirstOrDefault()
                    ?? new Dictionary<string, object>();
                return new ObjGridPart(id, row.Text("Name"), row.Text("Description"), grid.Text("GridDef"), row.Text("ObjectId"), grid.Text("SearchId"), grid.Text("RecId"), grid.Flag("OpenInParentObject"), row.Text("Config"));
            }
        }

        public static GridDBPart GetGridDBPartData(string id, ISessionContext session)
        {
            var part = GetGridDBPart(id, session);
            string conditions = null;
            string sortFields = null;
            // Search conditions and sort fields stay null when the part has no saved search or the
            // search metadata cannot be found; otherwise both are serialized to JSON.
            if (!string.IsNullOrEmpty(part.SearchId))
            {
                var search = Meta.Readonly.Get<ISearchMetaData>(part.SearchId, session);
                if (search != null)
                {
                    conditions = JsonReadWrite.JsonObject.ListToJson(search.SearchConditions);
                    sortFields = JsonReadWrite.JsonObject.ListToJson(search.SearchSortFields);
                }
            }

            var gridData = new DBGridData(part.ObjectId, part.GridDef, conditions, sortFields, part.OpenInParentObject, part.Config);
            // The result always holds a single grid data entry built from the one grid row.
            return new GridDBPart(id, part.Name, new List<DBGridData> { gridData }) { OpenInParentObject = part.OpenInParentObject };
        }

        public static OtherDBPart GetOtherDBPart(string id, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var row = ReadPart(id, connection);
                // Rights are derived from the part's creator, as in GetDashboardParts.
                return new OtherDBPart(id, row.Text("Name"), row.Text("Config"), row.Text("Description"), row.Text("Type"))
                {
                    ObjectId = row.Text("ObjectId"),
                    DashboardPartRights = SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, session, row.Text("CreatedBy"))
                };
            }
        }

        public static string SaveOtherDBPart(OtherDBPart part, List<FieldTranslation> fieldTranslation, List<SpecialpartsStrings> partsStrings, ISessionContext session)
        {
            // Validation of the config runs before any database access, so invalid input opens no
            // connection.
            ValidateDBPart(part.Config);
            var isNew = string.IsNullOrEmpty(part.RecId);
            var id = isNew ? ODB.NewGuid(session.ApplicationID()) : part.RecId;
            var now = DateTime.UtcNow;
            var user = session.LoginID();
            using (var connection = new Connection(session))
            {
                // For an existing part ReadPart runs first and throws if the id is unknown; a new
                // part is checked with no creator.
                CheckDashboardPartSecurity(session, isNew ? null : ReadPart(id, connection).Text("CreatedBy"));
                CheckPartName(part.Title, id, connection);

                InsertUpdate command = isNew ? (InsertUpdate)new Insert(DashboardPartTable) : new Update(DashboardPartTable);
                command.Connection = connection;
                if (isNew)
                {
                    command.SetValue("RecId", id);
                    command.SetValue("CreatedBy", user);
                    command.SetValue("CreatedDateTime", now);
                }
                command.SetValue("Name", part.Title);
                command.SetValue("Description", part.Description);
                command.SetValue("Type", part.DBPartType);
                command.SetValue("ObjectId", part.ObjectId);
                command.SetValue("Config", part.Config);
                command.SetValue("LastModBy", user);
                command.SetValue("LastModDateTime", now);
                if (!isNew)
                {
                    ((Update)command).AddWhere(r => r.tf["RecId"] == id);
                }
                command.Execute();
            }
            // Returns the new or existing RecId so callers can refer to a part they just created.
            return id;
        }

        public static string DeleteDashboardPart(string id, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                // Security is checked against the creator before either delete; an unknown id
                // throws here and nothing is removed.
                CheckDashboardPartSecurity(session, ReadPart(id, connection).Text("CreatedBy"));

                // Grid rows are removed before the part row they point to.
                var grid = new Delete(ObjectGridTable) { Connection = connection };
                grid.AddWhere(r => r.tf["DBPartId"] == id);
                grid.Execute();

                var part = new Delete(DashboardPartTable) { Connection = connection };
                part.AddWhere(r => r.tf["RecId"] == id);
                part.Execute();
            }
            return id;
        }

        /// <summary>
        /// Adds to the shared tableNames set the object id of every row in the given table whose
        /// Definition matches the LIKE pattern; null and empty ids are skipped, and the set ignores
        /// repeats across calls.
        /// </summary>
        private static void GetSendEmailQuickActions(string table, string definitionPattern, HashSet<string> tableNames, ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var query = new Query { Connection = connection };
                query.AddTable(table);
                query.AddFields("ObjectId");
                DataValue pattern = definitionPattern;
                query.AddWhere(r => r.tf["Definition"].Like(pattern));
                foreach (var record in query)
                {
                    var objectId = record.tf["ObjectId"];
                    if (!objectId.IsNull() && !string.IsNullOrEmpty(objectId.GetString()))
                    {
                        tableNames.Add(objectId.GetString());
                    }
                }
            }
        }

        /// <summary>
        /// Loads the template quick actions for the table, wraps them in one action group so
        /// SupplyActionsWithAdditionalData can add details to them, and returns the group's items
        /// as JSON.
        /// </summary>
        private static string PrepareMultiTenantTemplateMenu(ISessionContext session, string tableRef)
        {
            var actions = SaaS.WebUI.QuickActions.QuickActionsController.GetQuickActionsList(tableRef, "templates", false, session.LoginID(), false, false, session);
            var group = new Action.ActionGroup { Items = actions.Cast<Action.ActionListItem>().ToList() };
            SupplyActionsWithAdditionalData(group, session.ApplicationID(), tableRef);
            return JsonReadWrite.JsonObject.ObjectToJson(group.Items);
        }
    }
}
