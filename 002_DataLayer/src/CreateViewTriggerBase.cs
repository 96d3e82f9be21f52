/*
 * Generates SQL Server INSTEAD OF update, insert and delete trigger scripts for a view table whose
 * fields may come from other contract tables. BuildSQL writes the create trigger header. It then
 * groups the view's stored fields by source table, resolves each table's metadata and primary key
 * field, and lets the subclass append one statement block per table inside a single begin/end.
 * Localizable fields are expanded into one clone per language pack. The packs are loaded lazily
 * and kept for later calls. Column default constraints read from sys.default_constraints turn null
 * inserted values into the column default through coalesce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DataLayer.Extensions;
using DataLayer.Localization;
using MetaDataDefinition;
using MetaDataDefinition.Common.Extensions;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    /// <summary>
    /// The base class for generating view triggers for all contract tables for view table.
    /// </summary>
    public abstract class CreateViewTriggerBase : CommandNonQuery
    {
        /// <summary>
        /// Appended verbatim after "create trigger", with no brackets or quoting.
        /// </summary>
        private readonly string triggerName;
        private readonly ITableMetaData viewTable;
        private readonly ISessionContext sessionContext;
        /// <summary>
        /// May be null when constructed. GetFieldsByTable fills it on the first localizable field
        /// and reuses it on later calls.
        /// </summary>
        private IEnumerable<string> languagePacks;

        /// <summary>
        /// The connection is stored in the inherited Connection property, which the metadata
        /// lookups and default-constraint queries use.
        /// </summary>
        public CreateViewTriggerBase(string triggerName, ITableMetaData viewTable, ISessionContext sessionContext, IConnection connection, IEnumerable<string> languagePacks)
        {
            this.triggerName = triggerName;
            this.viewTable = viewTable;
            this.sessionContext = sessionContext;
            this.Connection = connection;
            this.languagePacks = languagePacks;
        }

        /// <summary>
        /// Method to build trigger body for specific table fields.
        /// </summary>
        /// <param name="table">The table meta build body for.</param>
        /// <param name="tableFields">The fields of table to build against.</param>
        /// <param name="primaryKey">The primary key of the table.</param>
        /// <param name="isContractTable">True if table is part of parent view.</param>
        /// <param name="sb">The StringBuilder to append statements to.</param>
        protected abstract void BuildTriggerBody(ITableMetaData table, List<IFieldMetaData> tableFields, IFieldMetaData primaryKey, bool isContractTable, StringBuilder sb);

        /// <summary>
        /// The trigger option.
        /// </summary>
        protected abstract string TriggerOption { get; }

        /// <summary>
        /// Builds SQL string for the trigger.
        /// </summary>
        /// <param name="sql">The SQL builder.</param>
        public override void BuildSQL(SQLBuilder sql)
        {
            // Produces, for example, "create trigger T on ViewName instead of update as begin".
            StringBuilder sb = AppendCreateTrigger();

            sb.Append(TriggerOption);
            sb.AppendLine(" as begin");

            // Keys are source table refs, and the view table's own fields sit under its TableRef.
            // The SortedList makes the statement order follow sorted key order rather than field
            // order.
            foreach (var item in GetFieldsByTable())
            {
                // The view table's own metadata is reused, and contract tables are loaded through
                // the read-only metadata cache.
                var table = item.Key == viewTable.TableRef ? viewTable : Meta.Readonly.Get<ITableMetaData>(item.Key, sessionContext, this.Connection);
                var tableFields = item.Value;
                bool isContractTable = item.Key != viewTable.TableRef;

                // Contract fields are matched on SourceFieldName and the view table's own fields
                // on FieldName, case-insensitively. If a contract table's key column is not
                // exposed in the view, its own metadata field is used instead, and subclasses then
                // feed it from the view's primary key. A view table missing its own key field is
                // an error.
                var pkFieldMeta = tableFields.FirstOrDefault(f =>
                f.IsContractField ? f.SourceFieldName.EqualsCI(table.PrimaryKeyFieldRef) : f.FieldName.EqualsCI(table.PrimaryKeyFieldRef)) ??
                (isContractTable ? table.Fields[table.PrimaryKeyFieldRef] : throw new InvalidOperationException($"Couldn't find primary key for table: {table.TableRef}"));

                // Appends this table's statement, so the output holds one block per table between
                // "as begin" and "end".
                BuildTriggerBody(table, tableFields, pkFieldMeta, isContractTable, sb);
            }

            // Closes the "as begin" opened by the header.
            sb.Append("end");
            sql.AddString(sb.ToString());
        }

        /// <summary>
        /// Returns the database table names of the grouped tables in the same order BuildSQL uses.
        /// It runs the same primary key resolution, so it throws in the same case BuildSQL does.
        /// </summary>
        public string[] GetTables()
        {
            List<string> tables = new List<string>();

            foreach (var item in GetFieldsByTable())
            {
                var table = item.Key == viewTable.TableRef ? viewTable : Meta.Readonly.Get<ITableMetaData>(item.Key, sessionContext, this.Connection);
                var tableFields = item.Value;
                bool isContractTable = item.Key != viewTable.TableRef;

                var pkFieldMeta = tableFields.FirstOrDefault(f =>
                f.IsContractField ? f.SourceFieldName.EqualsCI(table.PrimaryKeyFieldRef) : f.FieldName.EqualsCI(table.PrimaryKeyFieldRef)) ??
                (isContractTable ? table.Fields[table.PrimaryKeyFieldRef] : throw new InvalidOperationException($"Couldn't find primary key for table: {table.TableRef}"));

                // Uses the database table name from MetadataUtils rather than the metadata
                // TableName.
                tables.Add(GetDatabaseTableName(table));
            }

            return tables.ToArray();
        }

        /// <summary>
        /// Gets the base view table the trigger is being created for.
        /// </summary>
        protected ITableMetaData BaseTable
        {
            get { return viewTable; }
        }

        /// <summary>
        /// Creates a StringBuilder with create trigger statement.
        /// </summary>
        private StringBuilder AppendCreateTrigger()
        {
            StringBuilder sb = new StringBuilder();
            var viewTableName = viewTable.TableName;
            sb.Append("create trigger ");
            sb.Append(triggerName);
            sb.Append(" on ");
            // The view is named by its metadata TableName, unbracketed.
            sb.Append(viewTableName);
            sb.Append(" ");
            return sb;
        }

        /// <summary>
        /// Gets table fields that are associated with base view table.
        /// </summary>
        /// <returns>A dictionary mapping each contract table to its fields plus the base view table.</returns>
        private SortedList<string, List<IFieldMetaData>> GetFieldsByTable()
        {
            var result = new SortedList<string, List<IFieldMetaData>>();
            foreach (var field in viewTable.Fields.Values)
            {
                // Contract fields group under the table they come from, and all other fields under
                // the view table itself.
                var key = field.IsContractField ? field.SourceTableRef : viewTable.TableRef;
                List<IFieldMetaData> list;
                // The entry is created before the Stored check. A table whose view fields are all
                // unstored or complex links still gets an entry, with an empty list.
                if (!result.TryGetValue(key, out list))
                    result[key] = list = new List<IFieldMetaData>();
                // Only stored, non-complex-link fields reach the trigger statements.
                if (field.Stored && !field.IsComplexLinkField())
                {
                    list.Add(field);
                    if (field.IsLocalizable)
                    {
                        if (languagePacks == null)
                            languagePacks = LocalizationUtils.GetSupportedLanguagePacks(sessionContext, this.Connection);
                        foreach (var lp in languagePacks)
                        {
                            // Each clone is marked non-localizable and renamed to the pack's
                            // localized column, for both the view name and the source name. A
                            // field Subject with two packs therefore yields Subject plus two
                            // localized columns in the list.
                            var fieldClone = (MetaDataDefinition.Revisions.R1.FieldMetaData)((ICloneable)field).Clone();
                            fieldClone.IsLocalizable = false;
                            fieldClone.FieldName = LocalizationUtils.GetLocalizedColumnName(field.FieldName, lp);
                            // View-table fields may have no SourceFieldName, and then only
                            // FieldName is localized.
                            if (!String.IsNullOrEmpty(fieldClone.SourceFieldName))
                                fieldClone.SourceFieldName = LocalizationUtils.GetLocalizedColumnName(field.SourceFieldName, lp);
                            list.Add(fieldClone);
                        }
                    }
                }
            }
            return result;
        }

        protected static string GetDatabaseTableName(ITableMetaData table)
        {
            return MetadataUtils.GetDatabaseTableName(table);
        }

        /// <summary>
        /// Gets all default constraints on a table.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        protected IDictionary<string, string> GetFieldDefaultConstraints(string tableName) =>
             GetFieldDefaultConstraints(tableName, this.Connection);


        /// <summary>
        /// Reads every default constraint of the table, left-joined to sys.columns for the column
        /// name. The result maps column name to the text inside the outer parentheses of the
        /// definition. Lookups in the returned SortedList use the default string comparer, so they
        /// are case-sensitive.
        /// </summary>
        private static IDictionary<string, string> GetFieldDefaultConstraints(string tableName, IConnection connection)
        {
            using (Query query = new Query())
            {
                query.Connection = connection;
                query.AddTable("sys.default_constraints", "dc");
                query.AddJoin("dc", new Table("sys.columns", "c"), QueryJoinKind.Left, r => r.tf["c.object_id"] == r.tf["dc.parent_object_id"] && r.tf["c.column_id"] == r.tf["dc.parent_column_id"]);
                // Single quotes are doubled so the name stays inside the object_id string literal.
                query.AddWhere(new SQLText($"dc.parent_object_id = object_id('{tableName?.Replace("'", "''")}')"));
                query.AddFields("c.name", "dc.definition");
                SortedList<string, string> result = new SortedList<string, string>();
                foreach (var record in query)
                {
                    string columnName = record.tf["c.name"].GetString();
                    string constraintDefaultValue;
                    // Definitions without a parenthesized body are left out of the map.
                    if (GetConstraintDefaultValueIfAvailable(record.tf["dc.definition"].GetString(), out constraintDefaultValue))
                        result[columnName] = constraintDefaultValue;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets default value of constraint in format "(X)", where "X" is a default value.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="value">Default value</param>
        /// <returns></returns>
        private static bool GetConstraintDefaultValueIfAvailable(string definition, out string value)
        {
            if (!string.IsNullOrEmpty(definition))
            {
                // The greedy group runs from the first "(" to the last ")": "((0))" gives "(0)"
                // and "(getdate())" gives "getdate()".
                var match = Regex.Match(definition, @"\((.+)\)");
                if (match.Success)
                {
                    value = match.Groups[1].Value;
                    return true;
                }
            }

            // A null or empty definition, or one with no parentheses, reports no default.
            value = null;
            return false;
        }
    }
    /// <summary>
    /// Trigger to handle updates in a contract view table.
    /// </summary>
    class CreateInsteadOfUpdateTrigger : CreateViewTriggerBase
    {
        public CreateInsteadOfUpdateTrigger(string triggerName, ITableMetaData viewTable, ISessionContext sessionContext, IConnection connection, IEnumerable<string> languagePacks) : base(triggerName, viewTable, sessionContext, connection, languagePacks) { }

        /// <summary>
        /// A contract table is updated only when UPDATE() reports a change to one of its columns,
        /// while the view's own table is always updated.
        /// </summary>
        protected override void BuildTriggerBody(ITableMetaData table, List<IFieldMetaData> tableFields, IFieldMetaData primaryKey, bool isContractTable, StringBuilder sb)
        {
            if (isContractTable)
            {
                BuildIfModifiedClause(table, tableFields, primaryKey, sb);
                sb.AppendLine("begin");
            }
            // The base view's primary key column in inserted is the join key for every table.
            BuildUpdateTableClause(table, tableFields, primaryKey, BaseTable.PrimaryKeyFieldRef, sb);
            if (isContractTable)
                sb.AppendLine("end");
        }

        protected override string TriggerOption { get { return "instead of update"; } }

        private void BuildUpdateTableClause(ITableMetaData table, IEnumerable<IFieldMetaData> tableFields, IFieldMetaData tablePrimaryKey, string baseTablePrimaryKey, StringBuilder sb)
        {
            var tableName = GetDatabaseTableName(table);
            sb.Append("update [");
            sb.Append(tableName);
            sb.AppendLine("]");

            bool first = true;
            var fieldDefaults = GetFieldDefaultConstraints(tableName);
            foreach (var field in tableFields)
            {
                // The primary key is only the join key and is never assigned. Unique
                // auto-increment columns are generated by the database, and a CompositeType source
                // column is not overwritten.
                if (field != tablePrimaryKey
                    && !(field.Unique && field.DataType == DBDataType.AutoIncrement)
                    && !"CompositeType".Equals(field.SourceFieldName, StringComparison.OrdinalIgnoreCase))
                {
                    // The first assignment gets "set " and each later one is preceded by a comma
                    // and line break.
                    if (first)
                    {
                        first = false;
                        sb.Append("set ");
                    }
                    else
                    {
                        sb.AppendLine(",");
                    }
                    var colName = field.FieldName;
                    // The target column is the source table's name for contract fields. The value
                    // comes from the view column of the same field in inserted.
                    var mappedColName = field.IsContractField ? field.SourceFieldName : field.FieldName;
                    // With a default "(0)" on Flag this writes "[Flag] = coalesce(inserted.[Flag],
                    // (0))".
                    if (fieldDefaults.ContainsKey(mappedColName))
                        sb.AppendFormat("[{0}] = coalesce(inserted.[{1}], {2})", mappedColName, colName, fieldDefaults[mappedColName]);
                    else
                        sb.AppendFormat("[{0}] = inserted.[{1}]", mappedColName, colName);
                }
            }
            sb.AppendLine();
            sb.AppendFormat("from [{0}], inserted", tableName);
            sb.AppendLine();
            // For a contract table Employee keyed RecId and a view keyed RecId this yields "where
            // [Employee].[RecId] = inserted.[RecId]".
            sb.AppendFormat("where [{0}].[{1}] = inserted.[{2}]", tableName, tablePrimaryKey.IsContractField ? tablePrimaryKey.SourceFieldName : tablePrimaryKey.FieldName, baseTablePrimaryKey);
            sb.AppendLine();
        }

        private void BuildIfModifiedClause(ITableMetaData table, List<IFieldMetaData> tableFields, IFieldMetaData pkFieldMeta, StringBuilder sb)
        {
            sb.Append("if (");
            bool first = true;
            foreach (var field in tableFields)
            {
                // Tests the view's column names, since those are what UPDATE() sees in a trigger
                // on the view.
                if (field != pkFieldMeta && !(field.Unique && field.DataType == DBDataType.AutoIncrement))
                {
                    if (!first)
                        sb.Append(" OR ");
                    first = false;
                    var fieldName = field.FieldName;
                    sb.AppendFormat("UPDATE([{0}])", fieldName);
                }
            }
            sb.AppendLine(")");
        }
    }

    /// <summary>
    /// Trigger to handle inserts into a contract view table.
    /// </summary>
    class CreateInsteadOfInsertTrigger : CreateViewTriggerBase
    {
        public CreateInsteadOfInsertTrigger(string triggerName, ITableMetaData viewTable, ISessionContext sessionContext, IConnection connection, IEnumerable<string> languagePacks) : base(triggerName, viewTable, sessionContext, connection, languagePacks) { }

        protected override void BuildTriggerBody(ITableMetaData table, List<IFieldMetaData> tableFields, IFieldMetaData pkFieldMeta, bool isContractTable, StringBuilder sb)
        {
            // The insert column list and select list are built in parallel so positions stay
            // aligned, then emitted as "insert into [T](...) select ... from inserted".
            var tableName = GetDatabaseTableName(table);
            StringBuilder insert = new StringBuilder();
            insert.AppendFormat("insert into [{0}]", tableName);
            insert.Append("(");
            StringBuilder select = new StringBuilder();
            select.Append("select ");

            var fieldDefaults = GetFieldDefaultConstraints(tableName);

            // Contract rows get a CompositeType default of the base table's CompositeType, or its
            // TableName when that is null, as a quoted literal.
            if (isContractTable && !fieldDefaults.ContainsKey("CompositeType"))
                fieldDefaults["CompositeType"] = $"'{BaseTable.CompositeType ?? BaseTable.TableName}'";

            bool pkFound = false;
            bool first = true;

            foreach (var field in tableFields)
            {
                // Unique auto-increment columns are left for the database to generate.
                if ((field.Unique && field.DataType == DBDataType.AutoIncrement))
                    continue;
                if (!first)
                {
                    insert.AppendLine(", ");
                    select.AppendLine(", ");
                }
                else
                    first = false;

                // Falls back to FieldName only when SourceFieldName is null, whatever
                // IsContractField says.
                var mappedColName = field.SourceFieldName ?? field.FieldName;
                insert.Append("[");
                insert.Append(mappedColName);
                insert.Append("]");
                string name;

                // The key is taken from the view's primary key column, so the new contract row
                // shares the view row's key.
                if (field == pkFieldMeta)
                {
                    name = BaseTable.PrimaryKeyFieldRef;
                    pkFound = true;
                }
                else
                    name = field.FieldName;
                // For example, a view Employee gives "coalesce([CompositeType], 'Employee')" when
                // the column has no constraint of its own.
                if (fieldDefaults.ContainsKey(mappedColName))
                    select.AppendFormat("coalesce([{0}], {1})", name, fieldDefaults[mappedColName]);
                else
                {
                    select.Append("[");
                    select.Append(name);
                    select.Append("]");
                }
            }

            if (isContractTable)
            {
                // If the view does not expose CompositeType, the constant is inserted directly.
                if (!tableFields.Any(f => "CompositeType".Equals(f.SourceFieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    insert.AppendLine(", ");
                    select.AppendLine(", ");
                    insert.Append("[");
                    insert.Append("CompositeType");
                    insert.Append("]");
                    select.Append("'");
                    select.Append(BaseTable.CompositeType ?? BaseTable.TableName);
                    select.Append("'");
                }

                // pkFound stays false when the key came from the table's own metadata and not from
                // the field list. The key column is then filled from the view's primary key.
                if (!pkFound)
                {
                    insert.AppendLine(", ");
                    select.AppendLine(", ");
                    insert.Append("[");
                    insert.Append(table.PrimaryKeyFieldRef);
                    insert.Append("]");
                    select.Append(BaseTable.PrimaryKeyFieldRef);
                }
            }
            insert.Append(")");
            select.Append(" from inserted");
            sb.AppendLine(insert.ToString());
            sb.AppendLine(select.ToString());
            sb.AppendLine();
        }

        protected override string TriggerOption { get { return "instead of insert"; } }
    }

    /// <summary>
    /// Trigger to handle deletes in a contract view table.
    /// </summary>
    class CreateInsteadOfDeleteTrigger : CreateViewTriggerBase
    {
        public CreateInsteadOfDeleteTrigger(string triggerName, ITableMetaData viewTable, ISessionContext sessionContext, IConnection connection, IEnumerable<string> languagePacks) : base(triggerName, viewTable, sessionContext, connection, languagePacks) { }

        protected override void BuildTriggerBody(ITableMetaData table, List<IFieldMetaData> tableFields, IFieldMetaData pkFieldMeta, bool isContractTable, StringBuilder sb)
        {
            // Runs for the view table and for each contract table, deleting rows whose key matches
            // the view's primary key in deleted.
            var tableName = GetDatabaseTableName(table);
            sb.AppendFormat("delete from [{0}]", tableName);
            sb.AppendLine();
            // Unlike the update and insert statements, the table and column names here are
            // unbracketed.
            sb.AppendFormat("where {0}.{1} in (select {2} from deleted)", tableName, table.PrimaryKeyFieldRef, BaseTable.PrimaryKeyFieldRef);
            sb.AppendLine();
        }

        protected override string TriggerOption { get { return "instead of delete"; } }
    }
}
