/*
 * Keeps an in-memory list of baseline definitions read from the definition table, and writes one
 * definition back. LoadBSLMetaData replaces the list with every row and turns each row's field and
 * relation JSON into lists. SaveBslDefinition first reloads, then finds the stored row by TableRef
 * and rebuilds the field and relation lists from the caller's entries, keeping stored entries that
 * match. It then updates that row or inserts a new one. The protected helpers only search a list,
 * so their answers depend on the last load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using DataLayer;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ConfigurationManagement
{
    /// <summary>
    /// Holds the baseline definitions (the change-controlled business objects with their fields and relationships).
    /// </summary>
    public abstract class BSLDefControllerBase
    {
        /// <summary>
        /// Starting with an empty list lets GetBSLItemDefs and isTableRefExist run before any load
        /// without a null list.
        /// </summary>
        protected BSLDefControllerBase()
        {
            BSLItemDefs = new List<BSLItemDef>();
        }

        /// <summary>
        /// Shared state, replaced by each LoadBSLMetaData, including the reload inside
        /// SaveBslDefinition.
        /// </summary>
        protected List<BSLItemDef> BSLItemDefs { get; set; }

        /// <summary>
        /// Returns the list object itself; because each load assigns a new list, a reference taken
        /// earlier keeps the rows of the earlier load.
        /// </summary>
        public List<BSLItemDef> GetBSLItemDefs()
        {
            return BSLItemDefs;
        }

        // The definitions are the rows of Frs_def_Baselinedef: one per business object, its fields and relationships as JSON.
        public void LoadBSLMetaData(ISessionContext context)
        {
            // A fresh list on every call, so loading twice does not duplicate rows.
            BSLItemDefs = new List<BSLItemDef>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Query query = new Query();
            query.AddTable(new QuerySyntax.Table(DefinitionTable, null, null, null, null));
            query.AddFields("RecId", "TableRef", "TableName", "DisplayName", "FieldsDef", "RelationsDef");
            // The query is enumerated while this connection is open; the connection is disposed
            // when the loop ends.
            using (IConnection connection = query.Connection = new Connection(context))
            {
                foreach (Record record in query)
                {
                    // An empty or null JSON column becomes an empty list instead of being passed
                    // to the deserializer.
                    string fieldsJSON = record.tf["FieldsDef"].GetString();
                    string relationsJSON = record.tf["RelationsDef"].GetString();
                    BSLItemDefs.Add(new BSLItemDef
                    {
                        RecId = record.tf["RecId"].GetString(),
                        TableRef = record.tf["TableRef"].GetString(),
                        TableName = record.tf["TableName"].GetString(),
                        DisplayName = record.tf["DisplayName"].GetString(),
                        BSLFieldsDef = string.IsNullOrEmpty(fieldsJSON) ? new List<BSLFieldDef>() : serializer.Deserialize<List<BSLFieldDef>>(fieldsJSON),
                        BSLRelationsDef = string.IsNullOrEmpty(relationsJSON) ? new List<BSLRelationshipDef>() : serializer.Deserialize<List<BSLRelationshipDef>>(relationsJSON)
                    });
                }
            }
        }

        public GenericResult SaveBslDefinition(BSLItemDef item, List<BSLFieldDef> fields, List<BSLRelationshipDef> relations, ISessionContext context)
        {
            // Without a TableRef there is nothing to match or insert, so Code 1 with a message is
            // returned and nothing is written.
            if (item == null || string.IsNullOrEmpty(item.TableRef))
            {
                return new GenericResult { Code = 1, Data = new object[] { "No business object" } };
            }

            // Reloading makes the lookup below see the rows now in the database rather than an
            // older list; it also replaces BSLItemDefs.
            LoadBSLMetaData(context);
            // Matching ignores case, and Find returns the first match if several rows share a
            // TableRef.
            BSLItemDef stored = BSLItemDefs.Find(r => string.Equals(r.TableRef, item.TableRef, StringComparison.OrdinalIgnoreCase));
            // The creation stamp for new entries is the UTC date as a short date string, formatted
            // by the current culture.
            string created = DateTime.UtcNow.ToShortDateString();
            // Each incoming field becomes the stored entry with the same Name and DisplayName,
            // keeping its CreatedDateTime, or else a new entry stamped today; stored fields absent
            // from the input are dropped. Example: stored [A "Alpha" dated earlier], input [A
            // "Alpha", B "Beta"] gives [stored A with its old date, new B with today's date];
            // changing A's display name would make A a new entry.
            List<BSLFieldDef> newFields = (fields ?? new List<BSLFieldDef>()).Select(f => stored?.BSLFieldsDef.Find(s => s.Name == f.Name && s.DisplayName == f.DisplayName) ?? new BSLFieldDef { Name = f.Name, DisplayName = f.DisplayName, CreatedDateTime = created }).ToList();
            // Relations are rebuilt by the same rule as the fields above.
            List<BSLRelationshipDef> newRelations = (relations ?? new List<BSLRelationshipDef>()).Select(f => stored?.BSLRelationsDef.Find(s => s.Name == f.Name && s.DisplayName == f.DisplayName) ?? new BSLRelationshipDef { Name = f.Name, DisplayName = f.DisplayName, CreatedDateTime = created }).ToList();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // An existing row keeps its RecId; only a new row gets a fresh id for the application.
            string recId = stored != null ? stored.RecId : ODB.NewGuid(context.ApplicationID());
            // When no TableName is given and TableRef has a '#' after its first character, the
            // name is the text before the first '#': "Change#Emergency" gives "Change". If
            // TableRef starts with '#' or has no '#', the given empty TableName is kept.
            string tableName = string.IsNullOrEmpty(item.TableName) && item.TableRef.IndexOf('#') > 0 ? item.TableRef.Substring(0, item.TableRef.IndexOf('#')) : item.TableName;
            // Both paths go through InsertUpdate, so the SetValue calls below are shared; the cast
            // to Update is valid only when stored is not null.
            using (IConnection connection = new Connection(context))
            using (InsertUpdate values = stored != null ? (InsertUpdate)new Update(DefinitionTable) : new Insert(DefinitionTable))
            {
                values.Connection = connection;
                // RecId and TableRef are written only on insert, so an update never changes the
                // row's key or reference.
                if (stored == null)
                {
                    values.SetValue("RecId", recId);
                    values.SetValue("TableRef", item.TableRef);
                }
                values.SetValue("TableName", tableName);
                values.SetValue("DisplayName", item.DisplayName);
                values.SetValue("FieldsDef", serializer.Serialize(newFields));
                values.SetValue("RelationsDef", serializer.Serialize(newRelations));
                values.SetValue("LastModBy", context.LoginID());
                values.SetValue("LastModDateTime", DateTime.UtcNow);
                // The where clause limits the update to the stored row's RecId.
                if (stored != null)
                {
                    ((Update)values).AddWhere(r => r.tf["RecId"] == (DataValue)recId);
                }
                values.Execute();
            }

            // Code 0 carries the RecId, whether the row was new or updated.
            return new GenericResult { Code = 0, Data = new object[] { recId } };
        }

        private const string DefinitionTable = "Frs_def_Baselinedef";

        /// <summary>
        /// Searches the list from the last load, ignoring case; before any load it is always false.
        /// </summary>
        protected bool isTableRefExist(string tableRef)
        {
            return BSLItemDefs.Exists(item => string.Equals(item.TableRef, tableRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works on the list passed in, not on BSLItemDefs.
        /// </summary>
        protected bool isTableExist(List<BSLItemDef> items, string tableName)
        {
            return items.Exists(item => string.Equals(item.TableName, tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns every non-empty TableRef whose row has the given table name, ignoring case,
        /// because several references can share one table name.
        /// </summary>
        protected List<string> getRelatedTableRef(List<BSLItemDef> items, string tableName)
        {
            return items
                .Where(item => string.Equals(item.TableName, tableName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(item.TableRef))
                .Select(item => item.TableRef)
                .ToList();
        }
    }
}
