/*
 * Copies connection, common connection, common connection setting and common repository rows into
 * new records, and lists the attachments of a connection. Every copy goes through CloneRecord. It
 * reads the source's non-system fields, applies a rename and the caller's overrides, and inserts a
 * row with a fresh RecId and audit stamps. cloneCommonConnection creates the new parent first,
 * then copies its settings and re-points them to it. After that it copies the linked connection
 * onto the same new parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        /// <summary>
        /// Appended to a copied record's Name when renameCopy is true.
        /// </summary>
        private const string CopySuffix = " - Copy";

        /// <summary>
        /// Returns one "RecId,AttachName" string for each Attachment row whose ParentLink_RecID
        /// equals connectionId, or an empty list when there are none.
        /// </summary>
        public static List<string> getConnectionXslt(string connectionId, ISessionContext context)
        {
            var result = new List<string>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Attachment", "a"));
                q.AddFields("a.RecId", "a.ATTACHNAME");
                q.AddWhere(r => r.tf["a.ParentLink_RecID"] == (DataValue)connectionId);
                foreach (Record r in q)
                {
                    result.Add(r.tf["a.RecId"].GetString() + "," + r.tf["a.ATTACHNAME"].GetString());
                }
            }

            return result;
        }

        /// <summary>
        /// Copies a connection and appends the copy suffix to its name. A non-empty commonId
        /// re-points the copy's CommonLink_RecID; otherwise the source's link is copied unchanged.
        /// </summary>
        public static string cloneConnection(string connectionId, ISessionContext context, string commonId = null)
        {
            var overrides = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(commonId))
            {
                overrides["CommonLink_RecID"] = commonId;
            }

            return CloneRecord(connectionTable, connectionId, overrides, true, context);
        }

        public static string cloneCommonConnection(string commonId, string connectionId, ISessionContext context)
        {
            var newCommonId = CloneRecord(commonConnectionTable, commonId, new Dictionary<string, object>(), true, context);

            // Settings are copied without renaming, and their ParentLink_RecID is moved to the new
            // common connection. The source's settings are not touched.
            foreach (var settingId in GetChildRecIds(commonConnectionSettingTable, "ParentLink_RecID", commonId, context))
            {
                CloneRecord(commonConnectionSettingTable, settingId, new Dictionary<string, object> { { "ParentLink_RecID", newCommonId } }, false, context);
            }

            // "0" is treated like an empty id, meaning there is no connection to copy.
            if (!string.IsNullOrEmpty(connectionId) && !connectionId.Equals("0"))
            {
                cloneConnection(connectionId, context, newCommonId);
            }

            return newCommonId;
        }

        public static string cloneCommonRepository(string id, ISessionContext context)
        {
            return CloneRecord(commonRepositoryTable, id, new Dictionary<string, object>(), true, context);
        }

        /// <summary>
        /// Lists the RecIds of rows in tableName whose parentField equals parentId. This connection
        /// is closed before the caller starts inserting.
        /// </summary>
        private static List<string> GetChildRecIds(string tableName, string parentField, string parentId, ISessionContext context)
        {
            var ids = new List<string>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(tableName, "c"));
                q.AddFields("c.RecId");
                q.AddWhere(r => r.tf["c." + parentField] == (DataValue)parentId);
                foreach (Record r in q)
                {
                    ids.Add(r.tf["c.RecId"].GetString());
                }
            }

            return ids;
        }

        /// <summary>
        /// Inserts a copy of row recId in tableName and returns the new RecId. It throws
        /// InvalidOperationException when the table metadata or the source row is missing.
        /// </summary>
        private static string CloneRecord(string tableName, string recId, IDictionary<string, object> overrides, bool renameCopy, ISessionContext context)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableName + "#", context);
            if (tableMeta == null)
            {
                throw new InvalidOperationException(string.Format("Business object {0} not found.", tableName));
            }

            // System fields and RecId are left out so the copy gets its own identity; the audit
            // fields are set explicitly below.
            var fields = tableMeta.Fields.Values
                .Where(f => !f.System && !f.FieldName.Equals("RecId", StringComparison.OrdinalIgnoreCase))
                .Select(f => f.FieldName)
                .ToList();

            string newId;
            using (var connection = new Connection(context))
            {
                var values = new Dictionary<string, object>();
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(tableMeta.TableName, "s"));
                q.AddFields(fields.Select(f => "s." + f).ToArray());
                q.AddWhere(r => r.tf["s.RecId"] == (DataValue)recId);
                bool found = false;
                foreach (Record r in q)
                {
                    found = true;
                    foreach (var field in fields)
                    {
                        values[field] = r.tf["s." + field].GetValue();
                    }
                }

                if (!found)
                {
                    throw new InvalidOperationException(string.Format("Record {0} not found in {1}.", recId, tableName));
                }

                // Renames only when Name is among the copied fields; for example, "Sales" becomes
                // "Sales - Copy".
                if (renameCopy && values.ContainsKey("Name"))
                {
                    values["Name"] = Convert.ToString(values["Name"]) + CopySuffix;
                }

                // Overrides are applied after the rename, so an override of Name replaces the
                // suffixed value.
                foreach (var pair in overrides)
                {
                    values[pair.Key] = pair.Value;
                }

                // The new RecId is generated for the tenant's application id, and the created and
                // modified stamps share one UTC time.
                newId = ODB.NewGuid(context.ApplicationID());
                DateTime now = DateTime.UtcNow;
                var insert = new Insert(tableMeta.TableName) { Connection = connection };
                insert.SetValue("RecId", newId);
                foreach (var pair in values)
                {
                    insert.SetValue(pair.Key, pair.Value);
                }
                insert.SetValue("CreatedBy", context.LoginID());
                insert.SetValue("CreatedDateTime", now);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("LastModDateTime", now);
                insert.Execute();
            }

            return newId;
        }
    }
}
