/*
 * Reads chart dashboard parts from the dashboard-part table and queues their updates and deletes
 * as deferred actions. GetItems reads rows through DashboardMetadataStore.ReadRows and keeps only
 * rows whose Type is the chart panel type, because the same table also holds other part types.
 * getUpdate and getDelete each append one action through DashboardMetadataStore.AddCommand; that
 * action runs the SQL command and then writes a change-log entry. getUpdate also appends the
 * translation actions after its own. No database work happens until the caller runs the action
 * list on a connection.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Dashboard;

namespace SaaS.WebUI.MetadataServices
{
    public partial class ChartpartMetadata
    {
        private const string ChartpartTable = "Frs_def_DashboardPart";

        /// <summary>
        /// A null or empty recId reads every row of the table, so the Type check below is what
        /// narrows the result to charts; with an id, only rows with that RecId are read.
        /// </summary>
        private static List<ChartpartMetadata> GetItems(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string recId)
        {
            var chartType = DashboardPartType.dashboardchartpanel.ToString();
            var items = new List<ChartpartMetadata>();
            foreach (var row in DashboardMetadataStore.ReadRows(connection, ChartpartTable, "RecId", recId,
                "RecId", "ObjectId", "Name", "Config", "Type", "Data", "Description", "LastModDateTime", "CreatedBy", "LastModBy"))
            {
                // The comparison ignores case, so a stored type in any casing still counts as a
                // chart panel.
                if (!string.Equals(row.Text("Type"), chartType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var id = row.Text("RecId");
                items.Add(new ChartpartMetadata(id, row.Text("ObjectId"), row.Text("Name"), row.Text("Config"), row.Text("Data"), row.Text("Description"),
                    row.Date("LastModDateTime"), row.Text("CreatedBy"), row.Text("LastModBy"))
                {
                    Type = row.Text("Type"),
                    localeInfo = DashboardPartDefinitionAccess.getTranslations(id, locales)
                });
            }
            return items;
        }

        public static void getUpdate(List<Action<IConnection, List<TransactionalResult>>> _actions, ChartpartMetadata chartpart, ISessionContext _sessionContext, XElement oldXml, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            var update = new Update(ChartpartTable);
            update.InMemoryValidator = inMemoryValidator;
            DashboardPartDefinitionUpdate.SetQueryValues(update, DashboardPartDefinitionUpdate.ObjectToDictionary(chartpart));
            // An empty LastModBy falls back to the session's login ID.
            update.SetValue("LastModBy", string.IsNullOrEmpty(chartpart.LastModBy) ? _sessionContext.LoginID() : chartpart.LastModBy);
            // A LastModified before 2000-01-01 counts as unset and is replaced by the current UTC
            // time. The 2000-01-01 that row.Date returns for a missing date is not earlier than
            // the cut-off, so it is written back as it is.
            update.SetValue("LastModDateTime", chartpart.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : chartpart.LastModified);
            update.Where("RecId = " + DashboardMetadataStore.Quote(chartpart.Id));

            // The change-log ObjectId joins name and id, so Name "Sales" and Id "42" give "Sales
            // (42)"; the business object is read from the new XML.
            var state = new ChangeLogState { ToLog = true, OpType = "U", ObjectId = $"{chartpart.Name} ({chartpart.Id})", ObjectType = MetadataType.Chart.ToString(), OldXml = oldXml, NewXml = newXml, OnBusinessObject = MetadataExtensions.ReadBusinessObjectB4Pluralized(newXml) };
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, update);
            // The translation actions go into the list after the update action, so they run after
            // it.
            DashboardPartDefinitionUpdate.AddTranslation(chartpart.Id, chartpart.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
        }

        public static void getDelete(List<Action<IConnection, List<TransactionalResult>>> _actions, ISessionContext _sessionContext, string id, XElement oldXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            // Quote doubles any single quote inside the id, and the id ends up as a SQL string
            // literal in the WHERE clause.
            var delete = new Delete(ChartpartTable).Where("RecId = " + DashboardMetadataStore.Quote(id));
            delete.InMemoryValidator = inMemoryValidator;
            // A delete has only the id, so ObjectId is the id in parentheses and the business
            // object is read from the old XML.
            var state = new ChangeLogState { ToLog = true, OpType = "D", ObjectId = "(" + id + ")", ObjectType = MetadataType.Chart.ToString(), OldXml = oldXml, NewXml = null, OnBusinessObject = MetadataExtensions.ReadBusinessObjectB4Pluralized(oldXml) };
            DashboardMetadataStore.AddCommand(_actions, _sessionContext, inMemoryValidator, state, delete);
        }
    }
}
