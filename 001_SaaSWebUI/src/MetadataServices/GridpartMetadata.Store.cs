/*
 * Reads grid dashboard parts and queues their updates and deletes as deferred actions; each part
 * is split over a part row and a linked object-grid row. GetItems picks the part rows of the
 * requested grid type and joins each with the first object-grid row whose DBPartId equals the
 * part's RecId. getUpdate updates both rows in one action, and getDelete removes both in one
 * action, grid row first. ChangeLogObjectType maps the grid type to the change-log object type
 * that both methods use. Nothing runs until the caller executes the action list.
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
    public partial class GridpartMetadata
    {
        private const string DashboardPartTable = "Bradalin_def_DashboardPart";
        private const string ObjectGridTable = "Bradalin_def_DBPartObjGrid";

        private static List<GridpartMetadata> GetItems(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string recId, string gridType)
        {
            return GetItemsWithSplitSql(connection, locales, recId, gridType, false);
        }

        private static List<GridpartMetadata> GetItemsWithSplitSql(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string recId, string gridType, bool trackingEnabled)
        {
            var items = new List<GridpartMetadata>();
            foreach (var row in DashboardMetadataStore.ReadRows(connection, DashboardPartTable, "RecId", recId,
                "RecId", "ObjectId", "Name", "Description", "Type", "Config", "LastModDateTime", "CreatedBy", "LastModBy"))
            {
                // gridType decides which kind of grid part is returned. Rows of any other Type,
                // chart parts included, are skipped, and case is ignored.
                if (!string.Equals(row.Text("Type"), gridType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var id = row.Text("RecId");
                // A part without an object-grid row gets an empty dictionary, so its grid RecId,
                // SearchId and GridDef read as null and OpenInParentObject as false. When there
                // are several grid rows, only the first one read is used.
                var grid = DashboardMetadataStore.ReadRows(connection, ObjectGridTable, "DBPartId", id, "RecId", "SearchId", "GridDef", "OpenInParentObject", "DBPartId").FirstOrDefault()
                    ?? new Dictionary<string, object>();
                items.Add(new GridpartMetadata(id, row.Text("ObjectId"), row.Text("Name"), row.Text("Description"), grid.Text("RecId"), grid.Text("SearchId"), null,
                    grid.Text("GridDef"), grid.Flag("OpenInParentObject"), row.Date("LastModDateTime"), row.Text("CreatedBy"), row.Text("LastModBy"), row.Text("Config"))
                {
                    localeInfo = DashboardPartDefinitionAccess.getTranslations(id, locales)
                });
            }
            return items;
        }

        /// <summary>
        /// dashboardmspgridpart maps to MSPGridDashboardPart and dashboardspecialgrid to
        /// SpecialDashboardPart; any other value, null included, maps to ListDashboardPart.
        /// </summary>
        private static string ChangeLogObjectType(string gridType)
        {
            if (gridType == DashboardPartType.dashboardmspgridpart.ToString())
            {
                return MetadataType.MSPGridDashboardPart.ToString();
            }

            return gridType == DashboardPartType.dashboardspecialgrid.ToString() ? MetadataType.SpecialDashboardPart.ToString() : MetadataType.ListDashboardPart.ToString();
        }

        public static void getUpdate(List<Action<IConnection, List<TransactionalResult>>> _actions, GridpartMetadata GridPart, ISessionContext _sessionContext, string gridType, XElement oldXml, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            var update = new Update(DashboardPartTable);
            update.InMemoryValidator = inMemoryValidator;
            // The columns are set one by one, so only Name, Description, Type, ObjectId, Config
            // and the two modification columns change. Type is written from the gridType argument,
            // not from the object.
            update.SetValue("Name", GridPart.Name);
            update.SetValue("Description", GridPart.Description);
            update.SetValue("Type", gridType);
            update.SetValue("ObjectId", GridPart.ObjectId);
            update.SetValue("Config", GridPart.Config);
            update.SetValue("LastModBy", string.IsNullOrEmpty(GridPart.LastModBy) ? _sessionContext.LoginID() : GridPart.LastModBy);
            // The same 2000-01-01 cut-off as the other stores applies: an earlier LastModified
            // becomes the current UTC time.
            update.SetValue("LastModDateTime", GridPart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : GridPart.LastModified);
            update.Where("RecId = " + DashboardMetadataStore.Quote(GridPart.Id));

            var updateGrid = new Update(ObjectGridTable);
            updateGrid.InMemoryValidator = inMemoryValidator;
            updateGrid.SetValue("SearchId", GridPart.SearchId);
            updateGrid.SetValue("GridDef", GridPart.GridDef);
            updateGrid.SetValue("OpenInParentObject", GridPart.OpenInParentObject);
            // The grid row is matched by DBPartId, which holds the part's RecId. If no such row
            // exists, the update matches no rows and no row is added.
            updateGrid.Where("DBPartId = " + DashboardMetadataStore.Quote(GridPart.Id));

            var state = new ChangeLogState { ToLog = true, OpType = "U", ObjectId = $"{GridPart.Name} ({GridPart.Id})", ObjectType = ChangeLogObjectType(gridType), OldXml = oldXml, NewXml = newXml, OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized() };
            // Both updates run in one action, the part row first, and the change log is written
            // only if both succeed.
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, update, updateGrid);
            DashboardPartDefinitionUpdate.AddTranslation(GridPart.Id, GridPart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }

        public static void getDelete(List<Action<IConnection, List<TransactionalResult>>> _actions, ISessionContext _sessionContext, string id, XElement oldXml, DashboardPartType gridType, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            // The grid row is deleted before the part row it points to, both within one action.
            var deleteGrid = new Delete(ObjectGridTable).Where("DBPartId = " + DashboardMetadataStore.Quote(id));
            deleteGrid.InMemoryValidator = inMemoryValidator;
            var delete = new Delete(DashboardPartTable).Where("RecId = " + DashboardMetadataStore.Quote(id));
            delete.InMemoryValidator = inMemoryValidator;

            // gridType arrives here as the enum and is turned into its name for the mapping.
            var state = new ChangeLogState { ToLog = true, OpType = "D", ObjectId = "(" + id + ")", ObjectType = ChangeLogObjectType(gridType.ToString()), OldXml = oldXml, NewXml = null, OnBusinessObject = oldXml.ReadBusinessObjectB4Pluralized() };
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, deleteGrid, delete);
        }
    }
}
