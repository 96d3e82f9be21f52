/*
 * Declares the schema and row operations the data layer runs against its database: creating,
 * altering and dropping tables, views, columns, constraints, indexes, full-text indexes and
 * triggers. It also declares queries for reading the existing schema back. Most members take an
 * IConnection, so the caller decides which connection, and thus which transaction, the work runs
 * on. The members in the ObjectTransaction region take no connection and work on tables and row
 * dictionaries directly.
 */
using System.Data;
using System.Collections.Generic;
using System.ComponentModel.Design;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    /// <summary>
    /// Being internal, this interface can only be used from within its own assembly.
    /// </summary>
    internal interface IDdl
    {
        /// <summary>
        /// The object type and the system-object table name are passed in as strings, so one method
        /// covers any kind of schema object.
        /// </summary>
        void DropObjectIfExists(IConnection connection, string objectName, string objectType, string parentObjectName, string sysObjectTableName);

        /// <summary>
        /// Table creation takes a QuerySyntax.Table, while DropTable and RenameTable take plain
        /// names.
        /// </summary>
        void CreateTable(IConnection connection, QuerySyntax.Table table, IEnumerable<DBColumn> columns);

        void DropTable(IConnection connection, string tableName);

        void RenameTable(IConnection connection, string oldName, string newName);

        void CreateTableView(IConnection connection, string tableName, string viewName);

        void CreateTableFromQuery(IConnection connection, QuerySyntax.Table table);

        void CreateView(IConnection connection, string sqlStmt, string viewName,
            IList<Table2ViewColumn> viewColumns);

        void AddColumn(IConnection connection, string tableName, DBColumn column);

        void RenameColumn(IConnection connection, string tableName, string oldName, string newName);

        void AlterColumn(IConnection connection, string tableName, DBColumn column);

        void DropColumn(IConnection connection, string tableName, string columnName);

        /// <summary>
        /// Primary-key, unique and default constraints take a QuerySyntax.Table, but
        /// AddForeignKeyConstraint takes a string table name.
        /// </summary>
        void AddPrimaryKeyConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint);

        void AddUniqueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint);

        void AddDefaultValueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint);

        void AddForeignKeyConstraint(IConnection connection, string tableName, ForeignKeyConstraint constraint);

        void DropConstraint(IConnection connection, string tableName, string constraintName);

        /// <summary>
        /// When only the required arguments are given, the index is non-clustered, has no included
        /// columns and has no filter condition, because those parameters default to false, null and
        /// null.
        /// </summary>
        void CreateIndex(IConnection connection, QuerySyntax.Table table, string indexName, bool isUnique,
            IEnumerable<IndexColumn> columns, bool isClustered = false, IEnumerable<IndexColumn> includeColumns = null, 
            string condition = null);

        void DropIndex(IConnection connection, string tableName, string indexName);

        void CreateDefaultFullTextCatalog(IConnection connection);

        void DropFullTextSearchIndex(IConnection conn, string tableName);

        /// <summary>
        /// Columns to add are passed as FullTextSearchIndexColumn entries, and columns to remove
        /// only by name.
        /// </summary>
        void AlterFullTextSearchIndex(IConnection conn, string tableName, List<FullTextSearchIndexColumn> add, List<string> remove);

        void CreateFullTextSearchIndex(IConnection conn, string tableName, FullTextSearchIndex index);

        Dictionary<string, SchemaTableInfo> GetAllSchemaTableInfo(IConnection c, string schema, bool includeConstraints);

        List<string> GetAllSchemaTableNames(IConnection c, string schema = null);

        SchemaTableInfo GetTableSchema(IConnection c, string tableName, bool includeConstraints, string schema = null);

        /// <summary>
        /// Has the same signature as GetTableSchema, so the two are told apart only by name.
        /// </summary>
        SchemaTableInfo GetOriginalTableSchema(IConnection c, string tableName, bool includeConstraints, string schema = null);

        /// <summary>
        /// Obtains an array of table column names. May be handy for import tasks.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <param name="tableName">The table to query on.</param>
        /// <param name="schema">Table schema</param>
        /// <returns>Names, correspondingly to table column sequence.</returns>
        string[] GetColumnNames(IConnection connection, string tableName, string schema = null);

        FullTextSearchIndex GetTableFullTextIndex(IConnection c, string sTableName);

        ColumnConstraint GetTablePrimaryKeyConstraint(IConnection c, string sTableName, string schema = null);

        ColumnConstraint[] GetTablePrimaryKeyUniqueConstraint(IConnection c, string sTableName, string schema = null);

        /// <summary>
        /// With a bool third argument this overload is chosen; with a string third argument the
        /// overload below is chosen, because string does not convert to bool.
        /// </summary>
        bool TableExists(IConnection connection, string tableName, bool isViewIncluded = false, string schema = null);

        /// <summary>
        /// Takes no view flag; the parameter name is the only hint that views are included.
        /// </summary>
        bool TableExists(IConnection connection, string tableOrViewName, string schema = null);

        bool ViewExists(IConnection connection, string viewName, string schema = null);

        bool ConstraintExists(IConnection connection, string tableName, string constraintName, string schema = null);

        bool ColumnExists(IConnection connection, string tableName, string columnName, string schema = null);

        bool IndexExists(IConnection connection, string tableName, string indexName);

        bool ClusteredIndexExists(IConnection connection, string tableName);

        bool FullTextIndexExists(IConnection connection, string tableName);

        /// <summary>
        /// Unlike most members, this one takes table metadata and a session context, and its
        /// connection is optional.
        /// </summary>
        Dictionary<string, SchemaIndexInfo> GetEditableIndexes(ITableMetaData tableMeta, ISessionContext sessionContext,
            IConnection outerConnection = null);

        /// <summary>
        /// The three instead-of trigger builders share one signature; they receive the view's
        /// metadata and the language packs to cover.
        /// </summary>
        void CreateInsteadOfUpdateTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context,
            IConnection connection, IEnumerable<string> languagePacks);

        void CreateInsteadOfInsertTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context,
            IConnection connection, IEnumerable<string> languagePacks);

        void CreateInsteadOfDeleteTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context,
            IConnection connection, IEnumerable<string> languagePacks);

        void DropTrigger(IConnection connection, string triggerName, string tableName);

        /// <summary>
        /// Returns the key size as an int, given both the index name and its table name.
        /// </summary>
        int GetIndexKeySize(IConnection connection, string indexName, string tableName);

        Dictionary<string,SchemaIndexInfo> GetTableIndexes(IConnection connection, string tableName, bool includeConstraints, string schema = null);

        #region ObjectTransaction

        /// <summary>
        /// Takes no connection, like every member of this region; each row is a field-to-value
        /// dictionary plus an int state.
        /// </summary>
        int AddTableRow(string tableName, IDictionary<string, object> data, int state);

        void AddTableDeletedRow(string tableName, IDictionary<string, object> data, int state);

        bool IsDatabaseTable(string tableName);

        int IsNewRowExist(string tableName, IDictionary<string, object> data);

        /// <summary>
        /// Filters are given as a list of ValidatorWhereExpression rather than as a dictionary.
        /// </summary>
        int IsRowExist(string tableName, List<ExpressionConversion.ValidatorWhereExpression> where);

        int UpdateTableRow(string tableName, IDictionary<string, object> data, List<ExpressionConversion.ValidatorWhereExpression> where);

        int DeleteTableRow(string tableName, List<ExpressionConversion.ValidatorWhereExpression> where);

        IList<MSSQLServer.Row> GetRows(string tableName, List<ExpressionConversion.ValidatorWhereExpression> where);

        #endregion

        /// <summary>
        /// Discovery ids are passed as a single string, not as a collection.
        /// </summary>
        void ExecuteSPtoStoreDiscoveryId(IConnection connection, string discoveryIds);
    }
}
