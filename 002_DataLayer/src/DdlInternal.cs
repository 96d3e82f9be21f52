/*
 * Performs SQL Server schema changes and reads schema metadata over a connection that the caller
 * supplies. Most change methods build one command object (CreateTable, AddColumn, CreateIndex,
 * DropConstraint and the like), set its Connection and often a Timeout from
 * DataLayer.DDL.GetQueryTimeout, then call Execute; a few run DbCommand text or sp_rename
 * directly. The read methods build Query objects over INFORMATION_SCHEMA and sys catalog views.
 * AddSchemaNameWhere or AddSchemaIdWhere restrict these queries to a named schema or, when schema
 * is null, to the connection's default schema. GetTableSchema and GetAllSchemaTableInfo group
 * ordered column rows into SchemaTableInfo objects, then run separate per-table queries for
 * indexes, object type, keys, foreign keys, unique and default constraints and the full-text
 * index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using static DataLayer.ExpressionConversion;
using MSSQLServer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.DB.MSSQL;

namespace DataLayer
{
    internal sealed class DdlInternal : IDdl {
        /// <summary>
        /// The constructor is private, so code outside the class reaches these methods through the
        /// static DDL instance.
        /// </summary>
        private DdlInternal() {}

        public bool IsDatabaseTable(string tableName) {
            return true;
        }

        public int AddTableRow(string tableName, IDictionary<string, object> data, int state) {
            return 0;
        }

        public void AddTableDeletedRow(string tableName, IDictionary<string, object> data, int state) {
            return;
        }

        public int IsNewRowExist(string tableName, IDictionary<string, object> data) {
            return 0;
        }

        public int IsRowExist(string tableName, List<ValidatorWhereExpression> where) {
            return new int();
        }

        public int UpdateTableRow(string tableName, IDictionary<string, object> data, List<ValidatorWhereExpression> where) {
            return new int();
        }

        public int DeleteTableRow(string tableName, List<ValidatorWhereExpression> where) {
            return new int();
        }

        public IList<Row> GetRows(string tableName, List<ValidatorWhereExpression> where) {
            return new List<Row>();
        }


        /// <summary>
        /// The class has no instance fields. Every method works only on the connection and names
        /// passed in, so this one instance can be shared.
        /// </summary>
        public static readonly DdlInternal DDL = new DdlInternal();

        /// <summary>
        /// The connection goes through the command's constructor rather than its Connection
        /// property. A null schema is handed to the command unchanged, and the drop runs as soon as
        /// Execute is called.
        /// </summary>
        public static void DropUserDataTypeIfExists(IConnection connection, string name, string schema = null)
        {
            DropUserDataTypeIfExists dbDdl = new DropUserDataTypeIfExists(name, connection, schema);
            dbDdl.Execute();
        }

        public void DropObjectIfExists(IConnection connection, string objectName, string objectType,  string parentObjectName, string sysObjectTableName)
        {
            // The object name, type, connection and catalog table name are forwarded to the
            // command, which decides what to drop when Execute runs.
            DropObjectIfExists dbDdl = new DropObjectIfExists(objectName, objectType, connection, sysObjectTableName);
            dbDdl.Execute();
        }

        /// <summary>
        /// Builds the user-defined table type from the given table and columns. The columns are
        /// added to the command before Execute is called, so they are in place when it runs.
        /// </summary>
        public static void CreateUserDataTypeTable(IConnection connection, QuerySyntax.Table table, IEnumerable<DBColumn> columns)
        {
            CreateUdtTable dbDdl = new CreateUdtTable(table) {Connection = connection};
            dbDdl.AddColumns(columns);
            dbDdl.Execute();
        }

        /// <summary>
        /// Works like CreateUserDataTypeTable but uses the CreateTable command. Columns are added
        /// first and Execute runs last.
        /// </summary>
        public void CreateTable(IConnection connection, QuerySyntax.Table table, IEnumerable<DBColumn> columns) {
            CreateTable dbDdl = new CreateTable(table) {Connection = connection};
            dbDdl.AddColumns(columns);
            dbDdl.Execute();
        }

        public void DropTable(IConnection connection, string tableName)
        {
            // No Timeout is set here, so the command keeps its own default. The same holds for
            // RenameTable, CreateTableView, AddDefaultValueConstraint, DropConstraint and
            // DropIndex.
            new DropTable(tableName) { Connection = connection }.Execute();
        }


        public void RenameTable(IConnection connection, string oldName, string newName) {
            new RenameTable(oldName, newName) {Connection = connection}.Execute();
        }

        public void CreateTableView(IConnection connection, string tableName, string viewName)
        {
            new CreateTableView(tableName, viewName) {Connection = connection}.Execute();
        }

        public void CreateTableFromQuery(IConnection connection, QuerySyntax.Table table) {
            // Unlike the plain drop and rename wrappers, this one sets Timeout from
            // DataLayer.DDL.GetQueryTimeout, as AddColumn, AlterColumn, DropColumn, the key
            // constraints and CreateIndex also do.
            new CreateTableFromQuery(table) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void CreateView(IConnection connection, string sqlStmt, string viewName, IList<Table2ViewColumn> viewColumns)
        {
            // Runs the caller's complete statement text on the given connection as a single
            // non-query command. The command is disposed when the block ends.
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sqlStmt;
                command.ExecuteNonQuery();
            }
        }

        public void AddColumn(IConnection connection, string tableName, DBColumn column) {
            new AddColumn(tableName, column) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void RenameColumn(IConnection connection, string tableName, string oldName, string newName) {
            // The current schema is read first so the column can be named by a full three-part
            // name for sp_rename.
            var schemaName = "";
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "select schema_name() as schema_name";
                // The same command object is reused. It is still a plain text command with no
                // parameters at this point, so the scalar query runs before any sp_rename
                // parameters are added.
                schemaName = command.ExecuteScalar() as string;

                // Switching CommandType and CommandText turns the same command into a
                // stored-procedure call. The three parameters are attached below, before
                // ExecuteNonQuery runs.
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "sp_rename";


                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@objname";
                parameter.Direction = ParameterDirection.Input;
                parameter.DbType = DbType.String;
                // Only the column name has its closing brackets doubled, so "a]b" becomes
                // "[a]]b]". Schema and table are inserted as given; for example, schema dbo, table
                // Orders and column Qty give "[dbo].[Orders].[Qty]".
                parameter.Value = String.Format("[{0}].[{1}].[{2}]", schemaName, tableName, oldName.Replace("]", "]]"));
                DbParameter parameter1 = command.CreateParameter();
                parameter1.ParameterName = "@newname";
                parameter1.Direction = ParameterDirection.Input;
                parameter1.DbType = DbType.String;
                // The new name is passed without brackets, because sp_rename takes @newname as the
                // literal new name of the object.
                parameter1.Value = newName;
                DbParameter parameter2 = command.CreateParameter();
                parameter2.ParameterName = "@objtype";
                parameter2.Direction = ParameterDirection.Input;
                parameter2.DbType = DbType.String;
                // The value "COLUMN" tells sp_rename that @objname names a column, not a table or
                // another object.
                parameter2.Value = "COLUMN";

                command.Parameters.Add(parameter);
                command.Parameters.Add(parameter1);
                command.Parameters.Add(parameter2);

                command.ExecuteNonQuery();
            }
        }

        public void AlterColumn(IConnection connection, string tableName, DBColumn column) {
            new AlterColumn(tableName, column) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void DropColumn(IConnection connection, string tableName, string columnName)
        {
            new DropColumn(tableName, columnName) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }


        public void AddPrimaryKeyConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint) {
            new AddPrimaryKeyConstraint(tableName, constraint) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void AddUniqueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint) {
            new AddUniqueConstraint(tableName, constraint) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void AddDefaultValueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint) {
            new AddDefaultValueConstraint(tableName, constraint) {Connection = connection}.Execute();
        }

        public void AddForeignKeyConstraint(IConnection connection, string tableName, ForeignKeyConstraint constraint) {
            new AddForeignKeyConstraint(tableName, constraint) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()}.Execute();
        }

        public void DropConstraint(IConnection connection, string tableName, string constraintName)
        {
            new DropConstraint(tableName, constraintName) {Connection = connection}.Execute();
        }

        public void CreateIndex(IConnection connection, QuerySyntax.Table table, string indexName, bool isUnique, IEnumerable<IndexColumn> columns, bool isClustered = false, IEnumerable<IndexColumn> includeColumns = null, string condition = null) {
            // The filter condition and the clustered flag go to the constructor. isClustered
            // defaults to false, so without it a nonclustered index is created.
            CreateIndex dbDdl = new CreateIndex(table, indexName, isUnique, condition, isClustered) {Connection = connection, Timeout = DataLayer.DDL.GetQueryTimeout()};
            dbDdl.AddColumns(columns);
            // Included columns are added only when a list is given. A null list leaves the index
            // with its key columns only.
            if (includeColumns != null)
            {
                dbDdl.AddIncludedColumns(includeColumns);
            }
            dbDdl.Execute();
        }


        public void DropIndex(IConnection connection, string tableName, string indexName) {
            new DropIndex(tableName, indexName) { Connection = connection }.Execute();
        }


        #region IsFullTextSearch

        public void CreateDefaultFullTextCatalog(IConnection connection) {
            // The catalog command takes no arguments besides the connection.
            new CreateDefaultFullTextCatalog() { Connection = connection }.Execute();
        }

        public void DropFullTextSearchIndex(IConnection conn, string tableName) {
            new DropFullTextSearchIndex(tableName) { Connection = conn }.Execute();
        }

        public void AlterFullTextSearchIndex(IConnection conn, string tableName, List<FullTextSearchIndexColumn> add, List<string> remove) {
            // The connection goes through the constructor here. The add list carries column
            // definitions and the remove list carries plain column names, both applied in one
            // command.
            new AlterFullTextSearchIndex(tableName, add, remove, conn) { Timeout = DataLayer.DDL.GetQueryTimeout() }.Execute();
        }

        public void CreateFullTextSearchIndex(IConnection conn, string tableName, FullTextSearchIndex index) {
            // The index description and connection go through the constructor, and the timeout
            // comes from DataLayer.DDL.GetQueryTimeout.
            new CreateFullTextSearchIndex(tableName, index, conn) { Timeout = DataLayer.DDL.GetQueryTimeout() }.Execute();
        }

        #endregion IsFullTextSearch







        public Dictionary<string, SchemaTableInfo> GetAllSchemaTableInfo(IConnection c, string schema, bool includeConstraints) {
            // The result dictionary compares table names case-insensitively, so callers can look
            // up "ORDERS" for a table stored as "Orders".
            var tables = new Dictionary<string, SchemaTableInfo>(StringComparer.OrdinalIgnoreCase);
            SchemaTableInfo currentTable = null;

            // Rows arrive sorted by TABLE_NAME and then COLUMN_NAME, so all rows of one table come
            // together. A new SchemaTableInfo starts whenever the table name differs from the
            // previous row's.
            foreach (Record r in GetTableColumnSchemaQuery(c, schema))
            {
                var tableName = r.tf["TABLE_NAME"].FetchString();
                if (currentTable == null || tableName != currentTable.name)
                {
                    currentTable = new SchemaTableInfo {name = tableName};
                    // This relies on that grouping. If a table name came back again after other
                    // tables, Add would throw on the duplicate key.
                    tables.Add(currentTable.name, currentTable);
                }

                var colName = r.tf["COLUMN_NAME"].FetchString();
                // Each column becomes a SchemaColumnInfo marked IsInDatabase. nullable is true
                // only for the exact INFORMATION_SCHEMA value "YES".
                currentTable.columns.Add(colName, new SchemaColumnInfo
                {
                    name = colName,
                    sqlType = (string)r.tf["DATA_TYPE"],
                    length = r.tf["CHARACTER_MAXIMUM_LENGTH"].FetchInt(),
                    precision = r.tf["NUMERIC_PRECISION"].FetchByte(),
                    scale = r.tf["NUMERIC_SCALE"].FetchInt(),
                    nullable = r.tf["IS_NULLABLE"].FetchString() == "YES",
                    sqlCharacterSet = (string)r.tf["COLLATION_NAME"],
                    IsInDatabase = true
                });


            }

            // The second pass runs at least seven more queries per table: indexes, object type,
            // primary key, foreign keys (plus one per foreign key), unique constraints, default
            // constraints and full text. Unlike GetTableSchema, it does not read triggers.
            foreach (SchemaTableInfo tableSchema in tables.Values)
            {
                SetSchemaIndexes(tableSchema, c, schema, includeConstraints);
                GetTableType(tableSchema, c, schema);
                tableSchema.primaryKeyConstraint = GetTablePrimaryKeyConstraint(c, tableSchema.name, schema);
                tableSchema.foreignKeyConstraints = GetTableForeignKeyConstraints(c, tableSchema.name, schema);
                tableSchema.uniqueConstraints = GetTableUniqueConstraints(c, tableSchema.name, schema);
                tableSchema.defaultValueConstraints = GetTableDefaultValueConstraints(c, tableSchema.name, schema);
                // The full-text lookup takes no schema. It resolves the bare table name through
                // OBJECT_ID, which uses the connection's default schema.
                tableSchema.fullTextIndex = GetTableFullTextIndex(c, tableSchema.name);
            }

            return tables;
        }

        public List<string> GetAllSchemaTableNames(IConnection c, string schema = null) {
            using (Query q = GetTableSchemaQuery(c, schema))
            {
                // The query has no TABLE_TYPE filter, so views are listed together with base
                // tables. Names come back in alphabetical order.
                return q.Select(r => r.tf["TABLE_NAME"].FetchString()).ToList();
            }
        }

        public SchemaTableInfo GetTableSchema(IConnection c, string tableName, bool includeConstraints, string schema = null) {
            using (Query q = GetTableColumnSchemaQuery(c, schema))
            {
                // Narrows the shared column query to one table. The rest of the method fills a
                // single SchemaTableInfo from those rows.
                q.AddWhere(r => r.tf["TABLE_NAME"] == (DataValue) tableName);
                var result = new SchemaTableInfo {name = tableName};

                foreach (Record r in q)
                {
                    var colName = r.tf["COLUMN_NAME"].FetchString();
                    result.columns.Add(colName, 
                        new SchemaColumnInfo
                        {
                            name = colName,
                            sqlType = r.tf["DATA_TYPE"].FetchString(),
                            length = r.tf["CHARACTER_MAXIMUM_LENGTH"].FetchInt(),
                            precision = r.tf["NUMERIC_PRECISION"].FetchByte(),
                            scale = r.tf["NUMERIC_SCALE"].FetchInt(),
                            nullable = r.tf["IS_NULLABLE"].FetchString() == "YES",
                            sqlCharacterSet = r.tf["COLLATION_NAME"].FetchString(),
                            IsInDatabase = true
                        });

                }

                // No column rows means there is no table or view of that name in the schema. The
                // method returns null before running any of the other lookups.
                if (result.columns.Count() == 0) {
                    return null;
                }

                // Unlike GetAllSchemaTableInfo, this path also loads triggers. Each of these calls
                // is a separate query on the same connection.
                GetTableType(result, c, schema);
                SetSchemaIndexes(result, c, schema, includeConstraints);
                GetTableTriggers(result, c, schema);
                result.primaryKeyConstraint = GetTablePrimaryKeyConstraint(c, result.name,  schema);
                result.foreignKeyConstraints = GetTableForeignKeyConstraints(c, result.name, schema);
                result.uniqueConstraints = GetTableUniqueConstraints(c, result.name, schema);
                result.defaultValueConstraints = GetTableDefaultValueConstraints(c, result.name, schema);
                result.fullTextIndex = GetTableFullTextIndex(c, result.name);
                return result;
            }
        }

        public SchemaTableInfo GetOriginalTableSchema(IConnection c, string tableName, bool includeConstraints, string schema = null)
        {
             // Gives the same result as GetTableSchema for the same arguments.
             return GetTableSchema(c, tableName, includeConstraints, schema);
        }


        public SchemaTableInfo GetTableSchema(IConnection connection, ITableMetaData tableMeta, bool includeConstraints) {
            // Always searches the connection's default schema, because no schema is passed.
            var schemaTable = GetTableSchema(connection, tableMeta.TableName, includeConstraints);
            if (schemaTable == null) {
                // For example, if the table "X" is missing and CompositeBase is "Base", the schema
                // of "Base" is returned. If CompositeBase is empty, or "Base" is missing too, the
                // result is null.
                if (string.IsNullOrEmpty(tableMeta.CompositeBase)) {
                    return null;
                }
                schemaTable = GetTableSchema(connection, tableMeta.CompositeBase, includeConstraints);
            }
            return schemaTable;
        }






        public FullTextSearchIndex GetTableFullTextIndex(IConnection c, string sTableName)
        {
            using (Query q = new Query())
            {
                q.Connection = c;
                // Joins sys.fulltext_indexes to sys.indexes on the full-text key's unique index id
                // to find the name of the key index.
                q.AddTable(new QuerySyntax.Table("sys.fulltext_indexes", "fti"));
                q.AddTable(new QuerySyntax.Table("sys.indexes", "i"));
                q.AddField("i.name");
                q.AddWhere(r => r.tf["fti.object_id"] == r.tf["i.object_id"]);
                q.AddWhere(r => r.tf["fti.unique_index_id"] == r.tf["i.index_id"]);
                // The table name is sent as a query parameter inside OBJECT_ID() rather than
                // pasted into the SQL text.
                q.AddWhere(new SQLText {new SQLToken {Text = "fti.object_id = OBJECT_ID("}, new SQLToken {Parameter = sTableName}, new SQLToken {Text = ")"}});
                // SQL Server allows one full-text index per table, so at most one row is expected
                // here. A table without one yields a null or empty key name and a null result.
                var fti = new FullTextSearchIndex { KeyIndex = q.Select(r => r.tf["i.name"].GetString()).SingleOrDefault() };
                if (String.IsNullOrEmpty(fti.KeyIndex))
                {
                    q.Dispose();
                    return null;
                }
                q.Dispose();
                using (Query q2 = new Query())
                {
                    q2.Connection = c;
                    // The second query lists the indexed columns. Alias "c" is each indexed
                    // column, and alias "t" is its optional type column.
                    q2.AddTable(new QuerySyntax.Table("sys.fulltext_index_columns ", "ftic"));
                    q2.AddTable(new QuerySyntax.Table("sys.columns ", "c"));
                    // The left join keeps indexed columns that have no type column. For those,
                    // t.name is null and TypeColumn becomes an empty string.
                    q2.AddJoin("ftic", new QuerySyntax.Table("sys.columns ", "t"), QueryJoinKind.Left, a => a.tf["ftic.object_id"] == a.tf["t.object_id"] && a.tf["ftic.type_column_id"] == a.tf["t.column_id"]);
                    q2.AddFields("c.name", "t.name", "ftic.language_id");
                    q2.AddWhere(r => r.tf["ftic.object_id"] == r.tf["c.object_id"] && r.tf["ftic.column_id"] == r.tf["c.column_id"]);
                    q2.AddWhere(new SQLText {new SQLToken {Text = "ftic.object_id = OBJECT_ID("}, new SQLToken {Parameter = sTableName}, new SQLToken {Text = ")"}});
                    // LanguageTerm holds the language_id as text, or an empty string when it is
                    // null. The columns are appended to the Columns list of the result.
                    fti.Columns.AddRange(q2.Select(r => new FullTextSearchIndexColumn((string)r.tf["c.name"]) { TypeColumn = r.tf["t.name"].IsNull() ? "" : r.tf["t.name"].GetString(), LanguageTerm = r.tf["ftic.language_id"].IsNull() ? "" : r.tf["ftic.language_id"].GetString() }));
                    q2.Dispose();
                    return fti;
                }
            }
            
        }

        // reads primary key, but other user-defined indexes can be included as well if the server considers it as a clustering key.
        // Pay attention there is no way to distinguish `isPrimaryKey` and `isClusteringKey` out of the MSSQL metadata, see additional comments in https://stackoverflow.com/questions/22783494/differences-between-primary-key-and-clustered-index
        // The only reliable way to manage it is drop clustering constraints and recreate all of them, but this will trigger incompatible schema change detection in many cases

        public ColumnConstraint GetTablePrimaryKeyConstraint(IConnection c, string sTableName, string schema = null) {
            // Rows are ordered by table, constraint name and ordinal position, so the columns are
            // added in key order. The name and clustered flag come from the first row only.
            using (Query q = GetTableConstraintsSchemaQuery(c, schema)) {
                q.AddWhere(r => r.tf["u.TABLE_NAME"] == (DataValue)sTableName);
                q.AddWhere(r => r.tf["c.CONSTRAINT_TYPE"] == (DataValue)"PRIMARY KEY");

                ColumnConstraint result = null;

                foreach (Record r in q) {
                    if (result == null) {
                        // isclustered comes from objectproperty CnstIsClustKey. A null value
                        // counts as not clustered, and only the value 1 counts as clustered.
                        result = new ColumnConstraint {
                            name = (string)r.tf["u.CONSTRAINT_NAME"],
                            clustered = !r.tf["isclustered"].IsNull() && (int)r.tf["isclustered"] == 1
                        };
                    }

                    result.columns.Add((string)r.tf["u.COLUMN_NAME"]);
                }

                // Returns null when no primary-key row matched the table.
                return result == null || result.columns.Count == 0 ? null : result;
            }
        }

        // reads primary key, but other user-defined indexes can be included as well if the server considers it as a clustering key.
        // Pay attention there is no way to distinguish `isPrimaryKey` and `isClusteringKey` out of the MSSQL metadata, see additional comments in https://stackoverflow.com/questions/22783494/differences-between-primary-key-and-clustered-index
        // The only reliable way to manage it is drop clustering constraints and recreate all of them, but this will trigger incompatible schema change detection in many cases

        public ColumnConstraint[] GetTablePrimaryKeyUniqueConstraint(IConnection c, string sTableName, string schema = null) {
            // Primary-key and unique constraints are read together and split into separate
            // constraints whenever the constraint name changes. This relies on the query's ORDER
            // BY on constraint name.
            using (Query q = GetTableConstraintsSchemaQuery(c, schema)) {
                q.AddWhere(r => r.tf["u.TABLE_NAME"] == (DataValue)sTableName);
                q.AddWhere(r => r.tf["c.CONSTRAINT_TYPE"] == (DataValue)"PRIMARY KEY" || r.tf["c.CONSTRAINT_TYPE"] == (DataValue)"UNIQUE");

                IList<ColumnConstraint> result = new List<ColumnConstraint>();
                ColumnConstraint cConstraint = null;

                foreach (Record r in q) {
                   var constraintName = (string)r.tf["u.CONSTRAINT_NAME"];
                   if (cConstraint == null || constraintName != cConstraint.name) {
                   cConstraint = new ColumnConstraint {
                            name = constraintName,
                            clustered = !r.tf["isclustered"].IsNull() && (int)r.tf["isclustered"] == 1
                        };
                    result.Add(cConstraint);
                   }
                    cConstraint.columns.Add((string)r.tf["u.COLUMN_NAME"]);
                }

                // Returns an empty array, not null, when the table has neither kind of constraint.
                return result.ToArray();
            }
        }

        // does UDT exist? Is equal to "Similar name exist", since MS SQL does not support procedure overloading
        public static bool IsUserDefinedDataTypeExists(IConnection connection, string typeName, string schema = null)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                // sys.types lists system types as well as user-defined ones, so a name matches
                // whichever kind of type has it.
                q.AddTable(new QuerySyntax.Table("sys.types", "c"));
                q.AddWhere(r => r.tf["c.name"] == (DataValue)typeName);
                // Without a schema, any schema counts. With one, the type's schema_id is turned
                // into a name through schema_name() and compared with the parameter.
                if(!string.IsNullOrEmpty(schema))
                    q.AddWhere(r => r.tf["schema_name(c.schema_id)"] == (DataValue)schema);
                return q.Any();
            }
        }

        public bool TableExists(IConnection connection, string tableName, bool isViewIncluded = false, string schema = null)
        {
            Query q = GetTableSchemaQuery(connection, schema);
            q.AddWhere(r => r.tf["TABLE_NAME"] == (DataValue)tableName);
            if (!isViewIncluded)
            {
                // By default only base tables count. Pass isViewIncluded as true to accept a view
                // of the same name.
                q.AddWhere(r => r.tf["TABLE_TYPE"] == (DataValue)"BASE TABLE");
            }
            return q.Any();
        }

        //schema should be provided by client without fail
        public bool TableExists(IConnection connection, string tableOrViewName, string schema)
        {
            // A call whose third argument is a string binds to this overload, not the one above
            // whose third parameter is a bool. There is no TABLE_TYPE filter, so views match too.
            Query q = GetTableSchemaQuery(connection, schema);
            q.AddWhere(r => r.tf["TABLE_NAME"] == (DataValue)tableOrViewName);
            return q.Any();
        }

        public bool ViewExists(IConnection connection, string viewName, string schema = null)
        {
            Query q = GetTableSchemaQuery(connection, schema);
            // Matches only when INFORMATION_SCHEMA.TABLES reports the object as a VIEW.
            q.AddWhere(r => r.tf["TABLE_NAME"] == (DataValue)viewName && r.tf["TABLE_TYPE"] == (DataValue)"VIEW");
            return q.Any();
        }

        public bool ConstraintExists(IConnection connection, string tableName, string constraintName, string schema = null)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                // INFORMATION_SCHEMA.TABLE_CONSTRAINTS covers primary-key, unique, foreign-key and
                // check constraints. Default constraints are not listed there.
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", "c"));
                q.AddWhere(r => r.tf["c.TABLE_NAME"] == (DataValue)tableName);
                q.AddWhere(r => r.tf["c.CONSTRAINT_NAME"] == (DataValue)constraintName);
                AddSchemaNameWhere(q, "c", schema);
                return q.Any();
            }
        }

        public bool ColumnExists(IConnection connection, string tableName, string columnName, string schema = null)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.COLUMNS", "c"));
                q.AddWhere(r => r.tf["c.TABLE_NAME"] == (DataValue)tableName);
                q.AddWhere(r => r.tf["c.COLUMN_NAME"] == (DataValue)columnName);
                AddSchemaNameWhere(q, "c", schema);
                return q.Any();
            }
        }

        public string[] GetColumnNames(IConnection connection, string tableName, string schema = null) {
            using (Query q = new Query()) {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.COLUMNS", "c"));
                q.AddWhere(r => r.tf["c.TABLE_NAME"] == (DataValue)tableName);
                // There is no ORDER BY, so column names come back in whatever order the server
                // returns them.
                q.AddField("c.COLUMN_NAME");
                AddSchemaNameWhere(q, "c", schema);
                return q.Select(r => r.tf["c.COLUMN_NAME"].FetchString()).ToArray();
            }
        }


        public bool IndexExists(IConnection connection, string tableName, string indexName)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("sys.indexes", "i"));
                q.AddTable(new QuerySyntax.Table("sys.all_objects", "o"));
                // No schema filter is applied here. An index of that name on a table of that name
                // in any schema counts.
                q.AddWhere(r => r.tf["o.name"] == (DataValue) tableName && r.tf["i.name"] == (DataValue) indexName && r.tf["o.object_id"] == r.tf["i.object_id"]);
                return q.Any();
            }
        }


        public bool ClusteredIndexExists(IConnection connection, string tableName) {
            using (Query q = new Query()) {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("sys.indexes", "i"));
                q.AddTable(new QuerySyntax.Table("sys.all_objects", "o"));
                // Checks sys.indexes.type_desc for a clustered index on the named object, again in
                // any schema.
                q.AddWhere(r => r.tf["o.name"] == (DataValue)tableName && r.tf["i.type_desc"] == (DataValue)"CLUSTERED" && r.tf["o.object_id"] == r.tf["i.object_id"]);
                return q.Any();
            }
        }


        public bool FullTextIndexExists(IConnection connection, string tableName)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("sys.fulltext_indexes"));
                // The name goes to object_id() as a parameter. An unqualified name is resolved in
                // the connection's default schema.
                q.AddWhere(new SQLText {new SQLToken {Text = "object_id = object_id("}, new SQLToken {Parameter = tableName}, new SQLToken {Text = ")"}});
                return q.Any();
            }
        }

        public Dictionary<string, SchemaIndexInfo> GetEditableIndexes(ITableMetaData tableMeta, ISessionContext sessionContext, IConnection outerConnection = null) {
            // Opens its own connection from the session context when none is given. The finally
            // block closes only that connection, never a caller's.
            var connection = outerConnection ?? new Connection(sessionContext);
            try {
                // The index query excludes primary-key and unique-constraint indexes and uses the
                // default schema. It is built without a connection, so the connection is set on
                // the next line.
                using (var q = GetIndexSchemaQuery(tableMeta.TableName, null, true))
                {
                    q.Connection = connection;

                    //filter out indeces from derived members
                    if (tableMeta.IsGroupMember()) {
                        // For a group member, the index names of the group's writable base type
                        // are gathered. Those indexes belong to the base and are excluded here.
                        var derivedIndexes = tableMeta.GetGroupBaseTypeWritable(sessionContext, connection).Indexes.Keys;

                        // The NOT IN filter is added only when there are names, because an empty
                        // IN list is not valid SQL.
                        if (derivedIndexes.Any()) {
                            q.AddWhere(r => !SQLFunctions.In(r.tf["i.name"], derivedIndexes));
                        }
                    }

                    var result = new Dictionary<string, SchemaIndexInfo>();
                    // Holds the names of indexes already rejected, so their remaining rows are
                    // skipped.
                    var processedIndexes = new HashSet<string>();
                    // Rows are grouped only by index name, so the column order within an index is
                    // not fixed. The rejection logic below works in either order.
                    foreach (Record r in q)
                    {
                        var indexName = r.tf["i.name"].GetString();
                        if (!processedIndexes.Contains(indexName))
                         {
                             var columnName = r.tf["c.name"].GetString();

                             // An index on any column missing from tableMeta.Fields is dropped
                             // whole. For IX_A on (Name, Legacy), if Name comes first, IX_A is
                             // added and then removed at Legacy; if Legacy comes first, IX_A is
                             // marked and the Name row is skipped.
                             if (!tableMeta.Fields.ContainsKey(columnName))
                             {
                                 if (result.TryGetValue(indexName, out var indexInfo))
                                 {
                                     result.Remove(indexName);
                                 }

                                 processedIndexes.Add(indexName);
                             }
                             else
                             {
                                 if (!result.TryGetValue(indexName, out var indexInfo))
                                 {
                                     // Index properties come from the index's first accepted row.
                                     // Type 1 is clustered and anything else nonclustered; the
                                     // query only returns types 1 and 2.
                                     indexInfo = new SchemaIndexInfo
                                     {
                                         Name = indexName,
                                         IsUnique = (bool)r.tf["i.is_unique"],
                                         FilterExpression = r.tf["i.filter_definition"].FetchString(),
                                         IsDisabled = (bool)r.tf["i.is_disabled"],
                                         Type = (byte)r.tf["i.type"] == 1 ? IndexType.Clustered : IndexType.Nonclustered,
                                         IsPrimaryKey = (bool)r.tf["i.is_primary_key"]
                                     };
                                     result.Add(indexName, indexInfo);
                                 }

                                 // Included columns are stored alongside key columns and told
                                 // apart by IsIncluded. KeyOrdinal keeps their position in the
                                 // key.
                                 indexInfo.Columns.Add(new SchemaIndexColumn
                                 {
                                     Name = columnName,
                                     IsDescending = (bool)r.tf["ic.is_descending_key"],
                                     IsIncluded = (bool)r.tf["ic.is_included_column"],
                                     KeyOrdinal = (byte)r.tf["ic.key_ordinal"]
                                 });
                             }
                        }
                    }
                 
                    return result;
                }
            }
            finally {
                // A connection passed in by the caller stays open for the caller to manage.
                if (outerConnection == null) {
                    connection.Close();
                }
            }
        }

        public void CreateInsteadOfUpdateTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection,
                                                 IEnumerable<string> languagePacks) {
            // The command gets the view's metadata, the session context, the connection and the
            // language packs, and is built and executed in one step.
            new CreateInsteadOfUpdateTrigger(triggerName, viewTable, context, connection, languagePacks).Execute();
        }


        public void CreateInsteadOfInsertTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection,
                                                 IEnumerable<string> languagePacks) {
            // Same pattern as the update trigger, using the insert-trigger command.
            new CreateInsteadOfInsertTrigger(triggerName, viewTable, context, connection, languagePacks).Execute();
        }

        public void CreateInsteadOfDeleteTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection,
                                                 IEnumerable<string> languagePacks) {
            // Same pattern as the update trigger, using the delete-trigger command.
            new CreateInsteadOfDeleteTrigger(triggerName, viewTable, context, connection, languagePacks).Execute();
        }

        public void DropTrigger(IConnection connection, string triggerName, string tableName)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                // The trigger is always addressed in the dbo schema, with closing brackets
                // doubled. "a]b" gives DROP TRIGGER [dbo].[a]]b], and a null name leaves the
                // brackets empty.
                command.CommandText = string.Format("DROP TRIGGER [dbo].[{0}]", triggerName?.Replace("]", "]]"));
                command.ExecuteNonQuery();
            }
        }

        public int GetIndexKeySize(IConnection connection, string indexName, string tableName)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                // Joins the index to its table, its index columns and their sys.columns rows, each
                // joined on object_id and the matching id.
                q.AddTable(new QuerySyntax.Table("indexes", "i", "sys"));
                q.AddJoin("i", new QuerySyntax.Table("all_objects", "o", "sys"), QueryJoinKind.Inner, r=> r.tf["i.object_id"] == r.tf["o.object_id"]);
                q.AddJoin("i", new QuerySyntax.Table("index_columns", "ic", "sys"), QueryJoinKind.Inner, r =>  r.tf["i.object_id"] == r.tf["ic.object_id"] && r.tf["i.index_id"] == r.tf["ic.index_id"]);
                q.AddJoin("ic", new QuerySyntax.Table("columns", "c", "sys"), QueryJoinKind.Inner, r => r.tf["ic.object_id"] == r.tf["c.object_id"] && r.tf["ic.column_id"] == r.tf["c.column_id"]);
                // Sums max_length in bytes over the key columns. For example, an int (4) and an
                // nvarchar(50) (100) give 104, and max-length types report -1.
                q.AddField("SUM(c.max_length)");
                q.AddWhere(r => r.tf["o.name"] == (DataValue)tableName);
                q.AddWhere(r => r.tf["i.name"] == (DataValue)indexName);
                // Included columns are left out because they are not part of the index key.
                q.AddWhere(r => r.tf["ic.is_included_column"] == (DataValue)0);
                // SUM over no matching rows yields NULL, so an unknown table or index gives 0.
                return q.Select(r => r.tf[0].IsNull() ? 0 : r.tf[0].FetchInt().Value).SingleOrDefault();
            }
            
        }

        #region Private Methods

        private static void AddSchemaNameWhere(Query q, string alias, string schema = null)
        {
            // A null alias leaves column names unqualified; alias "c" gives "c.TABLE_SCHEMA".
            string prefix = alias == null ? "" : alias + ".";
            // A null schema compares with schema_name() in SQL text, meaning the connection's
            // default schema. Otherwise the given name is compared as a parameter.
            if (schema == null)
            {
                q.AddWhere(
                    new SQLText {new SQLToken {Text = prefix + "TABLE_SCHEMA = schema_name()"}});
            }
            else
            {
                q.AddWhere(r => r.tf[prefix + "TABLE_SCHEMA"] == (DataValue) schema);
            }
        }

        private static void AddSchemaIdWhere(Query q, string alias, string schema = null)
        {
            // This is the sys-catalog version of AddSchemaNameWhere: it compares schema_id instead
            // of TABLE_SCHEMA.
            string prefix = alias == null ? "" : alias + ".";
            if (schema == null)
            {
                q.AddWhere(new SQLText {new SQLToken {Text = prefix + "schema_id = schema_id()"}});
            }
            else
            {
                // The schema name is sent as a parameter to schema_id(), so alias "o" and schema
                // "sales" give "o.schema_id = schema_id(@p)".
                q.AddWhere(new SQLText {new SQLToken {Text = prefix + "schema_id = schema_id("}, new SQLToken {Parameter = schema}, new SQLToken {Text = ")"}});
            }
        }

        private static Query GetTableSchemaQuery(IConnection c, string schema = null)
        {
            using (Query q = new Query())
            {
                // Builds the base tables-and-views query. Callers add their own TABLE_NAME and
                // TABLE_TYPE conditions before enumerating it.
                q.Connection = c;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.TABLES"));
                q.AddFields("TABLE_NAME");
                q.AddOrderBy(r => r.tf["TABLE_NAME"]);
                AddSchemaNameWhere(q, null, schema);
                return q;
            }
        }

        private static Query GetTableColumnSchemaQuery(IConnection c, string schema = null)
        {
            using (Query q = new Query())
            {
                q.Connection = c;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.COLUMNS"));
                q.AddFields(
                    "TABLE_NAME", 
                    "COLUMN_NAME", 
                    "DATA_TYPE", 
                    "CHARACTER_MAXIMUM_LENGTH",
                    "NUMERIC_PRECISION", 
                    "NUMERIC_SCALE", 
                    "IS_NULLABLE", 
                    "COLLATION_NAME");
                // This ordering by table and then column name is what the grouping in
                // GetAllSchemaTableInfo depends on. Columns therefore come back alphabetically,
                // not in ordinal position.
                q.AddOrderBy(r => r.tf["TABLE_NAME"]);
                q.AddOrderBy(r => r.tf["COLUMN_NAME"]);
                AddSchemaNameWhere(q, null, schema);
                return q;
            }
        }

        private static Query GetTableTypeQuery(string tableName, string schema = null)
        {
            // No connection is set here; GetTableType sets it before enumerating.
            using (Query q = new Query())
            {
                q.AddTable(new QuerySyntax.Table("sys.objects", "o"));
                q.AddFields("o.type");
                q.AddWhere(r => r.tf["o.name"] == (DataValue)tableName);
                AddSchemaIdWhere(q, null, schema);
                return q;
            }
        }

        private static void GetTableType(SchemaTableInfo tableSchema, IConnection connection, string schema)
        {
            using (Query q = GetTableTypeQuery(tableSchema.name, schema))
            {
                q.Connection = connection;
                // The last row read sets TypeDescription. If no object matches, TypeDescription
                // keeps its previous value.
                foreach (Record r in q)
                {
                    var typeDescription = r.tf["o.type"].GetString();
                    tableSchema.TypeDescription = typeDescription;
                }

            }
        }

        private static void GetTableTriggers(SchemaTableInfo tableSchema, IConnection c, string schema)
        {
            using (Query q = new Query())
            {
                q.Connection = c;
                q.AddTable(new QuerySyntax.Table("sys.triggers", "tr"));
                q.AddTable(new QuerySyntax.Table("sys.all_objects", "o"));
                // Joining through sys.tables limits the results to triggers whose parent is a user
                // table.
                q.AddTable(new QuerySyntax.Table("sys.tables", "t"));
                q.AddField("tr.name");
                // object_definition returns the trigger's source text under the alias
                // "definition".
                q.AddField("object_definition(tr.object_id)", "definition");
                q.AddWhere(r => r.tf["tr.object_id"] == r.tf["o.object_id"]);
                q.AddWhere(r => r.tf["o.parent_object_id"] == r.tf["t.object_id"]);
                q.AddWhere(r => r.tf["t.name"] == (DataValue)tableSchema.name);
                AddSchemaIdWhere(q, "t", schema);
                foreach (Record r in q)
                {
                    var name = (string)r.tf["tr.name"];
                    var definition = (string)r.tf["definition"];
                    // The stored Schema is the argument passed in, so it is null when the default
                    // schema was used.
                    tableSchema.triggers.Add(new SchemaTriggerInfo
                    {
                        Definition = definition,
                        TableName = tableSchema.name,
                        Name = name,
                        Schema = schema
                    });
                }
            }
        }

        private static Query GetIndexSchemaQuery(string tableName, string schema, bool filterOutConstraints)
        {
            // The caller must set Connection before enumerating this query, and GetEditableIndexes
            // and GetTableIndexesInternal both do so.
            Query q = new Query();
            q.AddTable(new QuerySyntax.Table("sys.all_objects", "o"));
            q.AddTable(new QuerySyntax.Table("sys.indexes", "i"));
            q.AddTable(new QuerySyntax.Table("sys.index_columns", "ic"));
            q.AddTable(new QuerySyntax.Table("sys.columns", "c"));
            q.AddFields("i.name", "c.name", "i.type", "i.is_unique", "i.is_disabled", "i.filter_definition", "ic.is_descending_key", "ic.is_included_column", "ic.key_ordinal", "i.is_primary_key");
            // Only user tables (U) and views (V) are searched.
            q.AddWhere(r => SQLFunctions.In(r.tf["o.type"], "U", "V"));
            q.AddWhere(r => r.tf["o.object_id"] == r.tf["i.object_id"] && r.tf["o.object_id"] == r.tf["c.object_id"]);
            q.AddWhere(r => r.tf["i.object_id"] == r.tf["ic.object_id"] && r.tf["i.index_id"] == r.tf["ic.index_id"]);
            q.AddWhere(r => r.tf["ic.column_id"] == r.tf["c.column_id"]);
            // When set, this drops indexes that back primary-key or unique constraints, leaving
            // plain indexes only.
            if (filterOutConstraints) {
                q.AddWhere(r => r.tf["i.is_primary_key"] == (DataValue)0 && r.tf["i.is_unique_constraint"] == (DataValue)0);
            }
            // Index types 1 and 2 are clustered and nonclustered. Heaps and other index kinds are
            // skipped.
            q.AddWhere(r => SQLFunctions.In(r.tf["i.type"], 1, 2));
            q.AddWhere(r => r.tf["o.name"] == (DataValue)tableName);
            // Ordering by index name keeps each index's rows together for the grouping done by the
            // callers.
            q.AddOrderBy(r => r.tf["i.name"]);
            AddSchemaIdWhere(q, "o", schema);
            return q;
        }

        private static void SetSchemaIndexes(SchemaTableInfo tableSchema, IConnection connection, string schema, bool includeConstraints)
        {
            foreach (var kvp in GetTableIndexesInternal(connection, tableSchema.name, includeConstraints, schema))
            {
                 // Entries already in tableSchema.indexes are kept; only new index names are
                 // added.
                 if (!tableSchema.indexes.ContainsKey(kvp.Key))
                {
                    tableSchema.indexes.Add(kvp.Key, kvp.Value);
                }
            }
        }

        public Dictionary<string, SchemaIndexInfo> GetTableIndexes(IConnection connection, string tableName, bool includeConstraints, string schema = null)
        {
            return GetTableIndexesInternal(connection, tableName, includeConstraints, schema);
        }

        private static Dictionary<string, SchemaIndexInfo> GetTableIndexesInternal(IConnection connection, string tableName, bool includeConstraints, string schema = null) {
            // includeConstraints is inverted into filterOutConstraints. Passing true therefore
            // also returns primary-key and unique-constraint indexes.
            using (Query q = GetIndexSchemaQuery(tableName, schema, !includeConstraints))
            {
                q.Connection = connection;
                var result = new Dictionary<string, SchemaIndexInfo>();
                foreach (Record r in q)
                {
                    var indexName = r.tf["i.name"].GetString();
                    // The first row of each index creates its SchemaIndexInfo, and later rows only
                    // add columns.
                    if (!result.TryGetValue(indexName, out var indexInfo))
                    {
                        indexInfo = new SchemaIndexInfo
                        {
                            Name = indexName,
                            IsUnique = (bool)r.tf["i.is_unique"],
                            FilterExpression = r.tf["i.filter_definition"].FetchString(),
                            IsDisabled = (bool)r.tf["i.is_disabled"],
                            Type = (byte)r.tf["i.type"] == 1 ? IndexType.Clustered : IndexType.Nonclustered,
                            IsPrimaryKey = (bool)r.tf["i.is_primary_key"]
                        };
                        result.Add(indexName, indexInfo);
                    }
                    
                    // Every row adds one column, key or included, flagged and ordered as the
                    // catalog reports it.
                    indexInfo.Columns.Add(new SchemaIndexColumn
                    {
                        Name = r.tf["c.name"].GetString(),
                        IsDescending = (bool)r.tf["ic.is_descending_key"],
                        IsIncluded = (bool)r.tf["ic.is_included_column"],
                        KeyOrdinal = (byte)r.tf["ic.key_ordinal"]
                    });
                }
                    
                return result;
            }
        }

        private static Query GetTableConstraintsSchemaQuery(IConnection c, string schema = null) {
            using (Query q = new Query()) {
                q.Connection = c;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", "c"));
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.KEY_COLUMN_USAGE", "u"));
                q.AddFields("u.CONSTRAINT_NAME", "c.CONSTRAINT_TYPE", "u.TABLE_NAME", "u.COLUMN_NAME");
                // objectproperty with CnstIsClustKey returns 1 when the constraint is the table's
                // clustered key. It comes back under the alias "isclustered".
                q.AddField("objectproperty(object_id(c.CONSTRAINT_NAME) ,'CnstIsClustKey')", "isclustered");
                // The views are joined on both constraint name and constraint schema, so
                // constraints of the same name in different schemas do not pair up.
                q.AddWhere(r => r.tf["c.CONSTRAINT_NAME"] == r.tf["u.CONSTRAINT_NAME"]);
                q.AddWhere(r => r.tf["c.CONSTRAINT_SCHEMA"] == r.tf["u.CONSTRAINT_SCHEMA"]);
                AddSchemaNameWhere(q, "u", schema);
                // Callers group rows by consecutive constraint name, which depends on this
                // ordering; ordinal position keeps key columns in order.
                q.AddOrderBy(r => r.tf["u.TABLE_NAME"]);
                q.AddOrderBy(r => r.tf["c.CONSTRAINT_NAME"]);
                q.AddOrderBy(r => r.tf["u.ORDINAL_POSITION"]);
                return q;
            }
        }



        private static List<ForeignKeyConstraint> GetTableForeignKeyConstraints(IConnection c, string tableName, string schema)
        {
            using (Query q = new Query())
            {
                q.Connection = c;
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS", "c"));
                q.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.KEY_COLUMN_USAGE", "u"));
                q.AddFields("c.CONSTRAINT_NAME", "c.UNIQUE_CONSTRAINT_SCHEMA", "c.UNIQUE_CONSTRAINT_NAME", "c.UPDATE_RULE", "c.DELETE_RULE", "u.TABLE_NAME", "u.COLUMN_NAME");
                q.AddWhere(r => r.tf["c.CONSTRAINT_NAME"] == r.tf["u.CONSTRAINT_NAME"]);
                q.AddWhere(r => r.tf["c.CONSTRAINT_SCHEMA"] == r.tf["u.CONSTRAINT_SCHEMA"]);
                AddSchemaNameWhere(q, "u", schema);
                q.AddOrderBy(r => r.tf["u.TABLE_NAME"]);
                q.AddOrderBy(r => r.tf["c.CONSTRAINT_NAME"]);
                q.AddOrderBy(r => r.tf["u.ORDINAL_POSITION"]);
                q.AddWhere(r => r.tf["u.TABLE_NAME"] == (DataValue)tableName);
                var result = new List<ForeignKeyConstraint>();
                var referencedConstraintNames = new List<string>();
                var referencedConstraintSchemas = new List<string>();
                ForeignKeyConstraint cConstraint = null;
                foreach (Record r in q)
                {
                    // The first pass groups the table's foreign-key rows by constraint name and
                    // collects the referencing columns in ordinal order.
                    var constraintName = (string)r.tf["c.CONSTRAINT_NAME"];
                    if (cConstraint == null || constraintName != cConstraint.ConstraintName)
                    {
                        cConstraint = new ForeignKeyConstraint();
                        cConstraint.ConstraintName = constraintName;
                        cConstraint.OnDelete = ParseReferenceAction((string)r.tf["c.DELETE_RULE"]);
                        cConstraint.OnUpdate = ParseReferenceAction((string)r.tf["c.UPDATE_RULE"]);
                        // The referenced unique-constraint name and schema go into parallel lists
                        // at the same index as the matching entry in result.
                        referencedConstraintNames.Add((string)r.tf["c.UNIQUE_CONSTRAINT_NAME"]);
                        referencedConstraintSchemas.Add((string)r.tf["c.UNIQUE_CONSTRAINT_SCHEMA"]);
                        result.Add(cConstraint);
                    }
                    cConstraint.Columns.Add((string)r.tf["u.COLUMN_NAME"]);
                }
                // The second pass is skipped when the table has no foreign keys.
                if (result.Count > 0)
                {
                    using (var qq = new Query())
                    {
                        qq.Connection = c;
                        // Reads the columns of the unique or primary-key constraint that each
                        // foreign key references.
                        qq.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", "rc"));
                        qq.AddTable(new QuerySyntax.Table("INFORMATION_SCHEMA.KEY_COLUMN_USAGE", "ru"));
                        qq.AddFields("rc.CONSTRAINT_NAME", "ru.TABLE_NAME", "ru.TABLE_SCHEMA", "ru.COLUMN_NAME");
                        qq.AddWhere(r => r.tf["rc.CONSTRAINT_NAME"] == r.tf["ru.CONSTRAINT_NAME"]);
                        qq.AddWhere(r => r.tf["rc.CONSTRAINT_SCHEMA"] == r.tf["ru.CONSTRAINT_SCHEMA"]);
                        qq.AddOrderBy(r => r.tf["ru.TABLE_NAME"]);
                        qq.AddOrderBy(r => r.tf["rc.CONSTRAINT_NAME"]);
                        qq.AddOrderBy(r => r.tf["ru.ORDINAL_POSITION"]);
                        // data is a captured local. The two where clauses below refer to the
                        // variable itself, and the loop reassigns it before each run of qq.
                        var data = new {refConstraintName = "", refConstraintSchema = ""};
                        qq.AddWhere(r => r.tf["rc.CONSTRAINT_NAME"] == (DataValue)data.refConstraintName);
                        qq.AddWhere(r => r.tf["rc.CONSTRAINT_SCHEMA"] == (DataValue)data.refConstraintSchema);
                        for (int i = 0, n = result.Count; i < n; ++i)
                        {
                            var fkConstraint = result[i];
                            // Entry i of the parallel lists belongs to result[i], because both
                            // were appended together in the first pass.
                            data = new {refConstraintName = referencedConstraintNames[i], refConstraintSchema = referencedConstraintSchemas[i]};
                            foreach (Record r in qq)
                            {
                                // All rows belong to one referenced constraint, so ReferencedTable
                                // is the same on each row. ReferencedColumns fills in ordinal
                                // order.
                                fkConstraint.ReferencedTable = (string)r.tf["ru.TABLE_NAME"];
                                fkConstraint.ReferencedColumns.Add((string)r.tf["ru.COLUMN_NAME"]);
                            }
                        }
                    }
                }
                return result;
            }
        }

        private static ForeignKeyConstraint.ReferenceAction ParseReferenceAction(string s)
        {
            // Matching ignores case, so "SET NULL" becomes "set null" and maps to SetNull.
            s = s.ToLower();
            if (s == "no action")
            {
                return ForeignKeyConstraint.ReferenceAction.NoAction;
            }
            if (s == "cascade")
            {
                return ForeignKeyConstraint.ReferenceAction.Cascade;
            }
            if (s == "set null")
            {
                return ForeignKeyConstraint.ReferenceAction.SetNull;
            }
            if (s == "set default")
            {
                return ForeignKeyConstraint.ReferenceAction.SetDefault;
            }
            // Any rule text other than these four throws, which stops the whole schema read for
            // that table.
            throw new Exception(S._S("ForeignKeyConstraint: unknown reference action: {0}", s));
        }

        private static List<ColumnConstraint> GetTableDefaultValueConstraints(IConnection connection, string tableName, string schema)
        {
            // The table name is read through an anonymous object captured by the where lambda.
            var data = new {tableName};
            var result = new List<ColumnConstraint>();
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table("sys.default_constraints", "dc"));
                q.AddFields("dc.name", "o.name", "c.name", "dc.definition");
                q.AddWhere(r => r.tf["o.name"] == (DataValue)data.tableName);
                // Each default constraint is joined to its column through parent_object_id and
                // parent_column_id, and the column to its table.
                q.AddJoin("dc", new QuerySyntax.Table("sys.all_columns ", "c"), QueryJoinKind.Inner, r => r.tf["dc.parent_object_id"] == r.tf["c.object_id"] && r.tf["dc.parent_column_id"] == r.tf["c.column_id"]);
                q.AddJoin("c", new QuerySyntax.Table("sys.all_objects ", "o" ), QueryJoinKind.Inner, r=>  r.tf["o.object_id"] == r.tf["c.object_id"]);
                AddSchemaIdWhere(q, "o", schema);
                // One ColumnConstraint is produced per default constraint, always with one column
                // and the definition text as the server stores it.
                foreach (Record r in q)
                {
                    var name = (string)r.tf["dc.name"];
                    var definition = (string)r.tf["dc.definition"];
                    var colName = (string)r.tf["c.name"];
                    result.Add(new ColumnConstraint
                    {
                        name = name,
                        defaultValueDefinition = definition,
                        columns = new List<string> { colName }
                    });
                }
            }
            return result;
        }

        private static List<ColumnConstraint> GetTableUniqueConstraints(IConnection c, string sTableName, string schema)
        {
            var data = new {sTableName};
            var result = new List<ColumnConstraint>();
            using (Query q = GetTableConstraintsSchemaQuery(c, schema))
            {
                // The shared constraints query is narrowed to this table's UNIQUE constraints.
                q.AddWhere(r => r.tf["u.TABLE_NAME"] == (DataValue)data.sTableName);
                q.AddWhere(r => r.tf["c.CONSTRAINT_TYPE"] == (DataValue)"UNIQUE");
                ColumnConstraint cConstraint = null;
                foreach (Record r in q)
                {
                    var constraintName = (string)r.tf["u.CONSTRAINT_NAME"];
                    // A new constraint starts when the name changes. The clustered flag is not set
                    // here, unlike in the primary-key readers.
                    if (cConstraint == null || constraintName != cConstraint.name)
                    {
                        cConstraint = new ColumnConstraint {name = constraintName};
                        result.Add(cConstraint);
                    }
                    cConstraint.columns.Add((string)r.tf["u.COLUMN_NAME"]);
                }
            }
            return result;
        }
                #endregion Private methods
                public void ExecuteSPtoStoreDiscoveryId(IConnection connection, string discoverIdsJson)
                {

                    // Runs the scalar schema query first, on the same command that then becomes
                    // the procedure call.
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "select schema_name() as schema_name";
                        command.ExecuteScalar();

                        // The command is switched to call sp_InsertOrUpdateDiscoveryIds as a
                        // stored procedure.
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "sp_InsertOrUpdateDiscoveryIds";

                        

                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = "@objname";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        // The JSON text is passed unchanged as the procedure's only parameter,
                        // named @objname.
                        parameter.Value = discoverIdsJson;

                        command.Parameters.Add(parameter);
                        command.ExecuteNonQuery();
                    }
                    
                }
    }
}
