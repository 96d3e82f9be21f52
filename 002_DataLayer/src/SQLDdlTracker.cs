/*
 * Implements the IDdl contract on top of an MSSQLServer.Schema object kept in _Schema. Each DDL,
 * row and existence-check method turns its metadata-definition arguments (DBColumn,
 * ColumnConstraint, ForeignKeyConstraint, IndexColumn, FullTextSearchIndex and the like) into
 * MSSQLServer types and forwards the call to that schema. Most of these calls pass a null
 * QuerySyntax.Database. Read methods go the other way: they turn MSSQLServer tables, columns,
 * indexes, constraints, triggers and full-text indexes back into SchemaTableInfo and related types
 * through the private static Convert overloads at the end. The schema is set once in the
 * constructor and can be replaced through the Schema property; GetOriginalTableSchema reads from
 * its root schema instead.
 */
using static DataLayer.ExpressionConversion;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.Data.SqlClient;
using MSSQLServer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer;
#nullable disable

/// <summary>
/// Every member except ExecuteSPtoStoreDiscoveryId reaches the model through Schema or _Schema, so
/// replacing Schema redirects all later reads and edits to the new object.
/// </summary>
internal sealed class SQLDdlTracker : IDdl
{
  /// <summary>
  /// Backing field shared by Schema, BaseSchema and GetRootSchema; it holds whatever Clone returned
  /// in the constructor until the Schema setter replaces it.
  /// </summary>
  private MSSQLServer.Schema _Schema;

  /// <summary>
  /// Recomputed on every read from the current _Schema, so it follows any replacement made through
  /// the setter rather than the schema seen at construction.
  /// </summary>
  public MSSQLServer.Schema BaseSchema
  {
    get
    {
      return this._Schema.GetBaseSchema();
    }
  }

  public MSSQLServer.Schema Schema
  {
    get
    {
      return this._Schema;
    }
    // Stores the given object directly without calling Clone, unlike the constructor.
    set
    {
      this._Schema = value;
    }
  }

  /// <summary>
  /// When no schema is supplied, one is loaded through the connection of a temporary command.
  /// Either way the stored value is whatever schema.Clone(schema) returns, not the reference that
  /// was passed or loaded.
  /// </summary>
  public SQLDdlTracker(IConnection connection, MSSQLServer.Schema schema = null)
  {
    if (schema == null)
    {
      // The command is created only to reach its Connection, and the using block disposes it as
      // soon as GetSchema returns.
      using (System.Data.Common.DbCommand command = connection.CreateCommand())
        schema = MSSQLServer.SchemaUtility.GetSchema(command.Connection);
    }
    this._Schema = schema.Clone(schema);
  }

  public MSSQLServer.Schema GetRootSchema()
  {
    return this._Schema.GetRootSchema();
  }

  public bool IsDatabaseTable(string tableName)
  {
    return this.Schema.IsDatabaseTable(tableName, (QuerySyntax.Database) null);
  }

  /// <summary>
  /// The row methods from here to GetRows pass tableName and data straight to the schema. Those
  /// that take a where list first run it through ConvertValidatorWhereExpressionType, so a null
  /// list arrives as an empty list rather than null.
  /// </summary>
  public int AddTableRow(string tableName, IDictionary<string, object> data, int state)
  {
    return this.Schema.AddRow(tableName, data, state, (QuerySyntax.Database) null);
  }

  public void AddTableDeletedRow(string tableName, IDictionary<string, object> data, int state)
  {
    this.Schema.AddDeleteRow(tableName, data, state, (QuerySyntax.Database) null);
  }

  public int IsNewRowExist(string tableName, IDictionary<string, object> data)
  {
    return this.Schema.IsNewRowExist(tableName, data, (QuerySyntax.Database) null);
  }

  public int IsRowExist(string tableName, List<ValidatorWhereExpression> where)
  {
    return this.Schema.IsRowExist(tableName, this.ConvertValidatorWhereExpressionType(where), (QuerySyntax.Database) null);
  }

  public int UpdateTableRow(string tableName, IDictionary<string, object> data, List<ValidatorWhereExpression> where)
  {
    return this.Schema.UpdateRow(tableName, data, this.ConvertValidatorWhereExpressionType(where), (QuerySyntax.Database) null);
  }

  public int DeleteTableRow(string tableName, List<ValidatorWhereExpression> where)
  {
    return this.Schema.DeleteRow(tableName, this.ConvertValidatorWhereExpressionType(where), (QuerySyntax.Database) null);
  }

  public IList<MSSQLServer.Row> GetRows(string tableName, List<ValidatorWhereExpression> where)
  {
    return this.Schema.GetRows(tableName, this.ConvertValidatorWhereExpressionType(where), (QuerySyntax.Database) null);
  }

  /// <summary>
  /// Copies each ValidatorWhereExpression field by field into a new ValidatorRowWhereExpression,
  /// keeping the list order so every conjunction stays with the same term. For example, a
  /// three-item input yields a three-item list in the same order.
  /// </summary>
  private List<ValidatorRowWhereExpression> ConvertValidatorWhereExpressionType(
    List<ValidatorWhereExpression> where)
  {
    List<ValidatorRowWhereExpression> whereExpressionList = new List<ValidatorRowWhereExpression>();
    // Null input and empty input both return a new empty list, never null.
    if (where == null)
      return whereExpressionList;
    where.ForEach((Action<ValidatorWhereExpression>) (w => whereExpressionList.Add(new ValidatorRowWhereExpression()
    {
      LeftPart = w.LeftPart,
      RightPart = w.RightPart,
      ComparisonOperator = w.ComparisonOperator,
      ConjunctionOperator = w.ConjunctionOperator
    })));
    return whereExpressionList;
  }

  /// <summary>
  /// Compares objectType case-insensitively, so 'TABLE', 'Table' and 'table' all take the table
  /// branch. For each supported type it checks existence first and returns without doing anything
  /// when the object is absent, so a repeated call for the same object drops nothing the second
  /// time.
  /// </summary>
  public void DropObjectIfExists(
    IConnection connection,
    string objectName,
    string objectType,
    string parentObjectName,
    string sysObjectTableName)
  {
    if (StringComparer.OrdinalIgnoreCase.Compare(objectType, "table") == 0)
    {
      // Passes false as the view-inclusion flag, the same position the public TableExists uses for
      // isViewIncluded, so a view with this name does not satisfy the table check here.
      if (!this.Schema.TableExists(objectName, false, (string) null))
        return;
      this.Schema.DropTable(objectName, (QuerySyntax.Database) null);
    }
    else if (StringComparer.OrdinalIgnoreCase.Compare(objectType, "view") == 0)
    {
      if (!this.Schema.ViewExists(objectName, (QuerySyntax.Database) null))
        return;
      this.Schema.DropView(objectName, (QuerySyntax.Database) null);
    }
    else
    {
      // Any objectType other than table, view or trigger throws ApplicationException. This
      // includes null, because Compare of null against "trigger" is nonzero.
      if (StringComparer.OrdinalIgnoreCase.Compare(objectType, "trigger") != 0)
        throw new ApplicationException(string.Format("Trying to drop object '{0}' of type '{1}'. Not yet implemented.", (object) objectName, (object) objectType));
      // A trigger is looked up by its parent table and its own name, so a trigger drop with a null
      // or empty parentObjectName throws before any lookup happens.
      if (string.IsNullOrEmpty(parentObjectName))
        throw new ApplicationException(string.Format("Parent object name is not specified for trigger '{0}'.", (object) objectName));
      if (!this.Schema.TriggerExists(parentObjectName, objectName, (QuerySyntax.Database) null))
        return;
      this.Schema.DropTrigger(parentObjectName, objectName, (QuerySyntax.Database) null);
    }
  }

  /// <summary>
  /// Builds a new MSSQLServer.Table from table.TableName and table.Schema, stamped with
  /// DateTime.UtcNow and a zero-tick UTC DateTime. It has no constraints, indexes, triggers or
  /// full-text index and starts with an empty row list. The table is then handed to
  /// Schema.CreateTable.
  /// </summary>
  public void CreateTable(IConnection connection, QuerySyntax.Table table, IEnumerable<DBColumn> columns)
  {
    this.Schema.CreateTable(new MSSQLServer.Table(table.TableName, 0, table.Schema, MSSQLServer.DbObject.ObjectType.Table, 0, DateTime.UtcNow, new DateTime(0L, DateTimeKind.Utc), ((IEnumerable<MSSQLServer.Column>) columns.Select<DBColumn, MSSQLServer.Column>((Func<DBColumn, MSSQLServer.Column>) (c =>
    {
      // Each column is converted and then marked IsInDatabase = false, the same marking AddColumn
      // applies. AlterColumn, by contrast, passes the converted column with the flag left as
      // Convert produced it.
      MSSQLServer.Column column = SQLDdlTracker.Convert(c);
      column.IsInDatabase = false;
      return column;
    }))).ToArray<MSSQLServer.Column>(), (MSSQLServer.Constraint[]) null, (MSSQLServer.Index[]) null, (FulltextSearchIndex) null, (MSSQLServer.Trigger[]) null, new List<MSSQLServer.Row>(), false));
  }

  /// <summary>
  /// Unlike DropObjectIfExists, this calls DropTable with no existence check first.
  /// </summary>
  public void DropTable(IConnection connection, string tableName)
  {
    this.Schema.DropTable(tableName, (QuerySyntax.Database) null);
  }

  public void RenameTable(IConnection connection, string oldName, string newName)
  {
    this.Schema.RenameTable(oldName, newName, (QuerySyntax.Database) null);
  }

  public void CreateTableView(IConnection connection, string tableName, string viewName)
  {
    this.Schema.CreateTableView(tableName, viewName, (QuerySyntax.Database) null);
  }

  public void CreateTableFromQuery(IConnection connection, QuerySyntax.Table table)
  {
    // Only the name and schema of table are passed on; any columns the schema model needs come
    // from its own CreateTableFromQuery.
    this.Schema.CreateTableFromQuery(table.TableName, (QuerySyntax.Database) null, table.Schema);
  }

  public void CreateView(
    IConnection connection,
    string sqlStmt,
    string viewName,
    IList<Table2ViewColumn> viewColumns)
  {
    // A null viewColumns passes a null binding array. Otherwise each Table2ViewColumn becomes a
    // ViewColumnBinding built from view column, table, table column and table schema, in that
    // argument order.
    this.Schema.CreateView(viewName, viewColumns == null ? (ViewColumnBinding[]) null : ((IEnumerable<ViewColumnBinding>) viewColumns.Select<Table2ViewColumn, ViewColumnBinding>((Func<Table2ViewColumn, ViewColumnBinding>) (c => new ViewColumnBinding(c.ViewColumn, c.Table, c.TableColumn, c.TableSchema)))).ToArray<ViewColumnBinding>(), (QuerySyntax.Database) null);
  }

  /// <summary>
  /// Same conversion and IsInDatabase = false marking as the columns of CreateTable, so columns
  /// added through this tracker are flagged the same way as columns of a newly created table.
  /// </summary>
  public void AddColumn(IConnection connection, string tableName, DBColumn column)
  {
    MSSQLServer.Column column1 = SQLDdlTracker.Convert(column);
    column1.IsInDatabase = false;
    this.Schema.AddColumn(tableName, column1, (QuerySyntax.Database) null);
  }

  public void RenameColumn(IConnection connection, string tableName, string oldName, string newName)
  {
    this.Schema.RenameColumn(tableName, oldName, newName, (QuerySyntax.Database) null);
  }

  public void AlterColumn(IConnection connection, string tableName, DBColumn column)
  {
    // The converted column goes in without changing IsInDatabase, unlike AddColumn and
    // CreateTable.
    this.Schema.AlterColumn(tableName, SQLDdlTracker.Convert(column), (QuerySyntax.Database) null);
  }

  public void DropColumn(IConnection connection, string tableName, string columnName)
  {
    this.Schema.DropColumn(tableName, columnName, (QuerySyntax.Database) null);
  }

  /// <summary>
  /// The three ColumnConstraint adders differ only in which converter builds the constraint. Each
  /// passes the table's TableName and Schema. AddForeignKeyConstraint takes a plain table name and
  /// passes a null schema instead.
  /// </summary>
  public void AddPrimaryKeyConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint)
  {
    // A null constraint converts to null and is forwarded as null to AddConstraint.
    this.Schema.AddConstraint(tableName.TableName, (MSSQLServer.Constraint) SQLDdlTracker.ConvertToPrimaryKeyConstraint(constraint), tableName.Schema);
  }

  public void AddUniqueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint)
  {
    this.Schema.AddConstraint(tableName.TableName, (MSSQLServer.Constraint) SQLDdlTracker.ConvertToUniqueConstraint(constraint), tableName.Schema);
  }

  public void AddDefaultValueConstraint(IConnection connection, QuerySyntax.Table tableName, ColumnConstraint constraint)
  {
    this.Schema.AddConstraint(tableName.TableName, (MSSQLServer.Constraint) SQLDdlTracker.ConvertToDefaultConstraint(constraint), tableName.Schema);
  }

  public void AddForeignKeyConstraint(
    IConnection connection,
    string tableName,
    ForeignKeyConstraint constraint)
  {
    this.Schema.AddConstraint(tableName, (MSSQLServer.Constraint) SQLDdlTracker.ConvertToForeignKeyConstraint(constraint), (string) null);
  }

  public void DropConstraint(IConnection connection, string tableName, string constraintName)
  {
    this.Schema.DropConstraint(tableName, constraintName, (QuerySyntax.Database) null);
  }

  public void CreateIndex(
    IConnection connection,
    QuerySyntax.Table table,
    string indexName,
    bool isUnique,
    IEnumerable<IndexColumn> columns,
    bool isClustered = false,
    IEnumerable<IndexColumn> includeColumns = null,
    string condition = null)
  {
    // Key columns keep their order, with bAscOrder true mapped to Ascending and false to
    // Descending. Included columns contribute only their names, and a null includeColumns becomes
    // a null array. isClustered and condition are passed through unchanged.
    this.Schema.CreateIndex(table.TableName, indexName, isUnique, ((IEnumerable<KeyColumn>) columns.Select<IndexColumn, KeyColumn>((Func<IndexColumn, KeyColumn>) (c => new KeyColumn(c.name, c.bAscOrder ? SortOrder.Ascending : SortOrder.Descending)))).ToArray<KeyColumn>(), isClustered, includeColumns == null ? (string[]) null : ((IEnumerable<string>) includeColumns.Select<IndexColumn, string>((Func<IndexColumn, string>) (c => c.name))).ToArray<string>(), condition, (QuerySyntax.Database) null);
  }

  /// <summary>
  /// The name is tried first as an index and then as a constraint. This matters because
  /// GetAllSchemaTableInfo and GetTableSchema with includeConstraints list primary key and unique
  /// constraints among the indexes, so a name taken from that map may be a constraint. When neither
  /// exists, nothing is dropped.
  /// </summary>
  public void DropIndex(IConnection connection, string tableName, string indexName)
  {
    if (this.Schema.IndexExists(tableName, indexName, (QuerySyntax.Database) null))
      this.Schema.DropIndex(tableName, indexName, (QuerySyntax.Database) null);
    else if (this.Schema.ConstraintExists(tableName, indexName, (QuerySyntax.Database) null))
      this.Schema.DropConstraint(tableName, indexName, (QuerySyntax.Database) null);
  }

  public void CreateDefaultFullTextCatalog(IConnection connection)
  {
    // The catalog name is fixed as ftCatalog for every call.
    this.Schema.CreateDefaultFullTextCatalog("ftCatalog");
  }

  public void CreateFullTextSearchIndex(IConnection conn, string tableName, FullTextSearchIndex index)
  {
    // Each column keeps ColumnName, TypeColumn and LanguageTerm, and the key index name and stop
    // list are copied. Change tracking goes through the ChangeTrackingValues Convert overload, the
    // crawl type is set to Unknown, and the remaining numeric arguments are zero.
    this.Schema.CreateFullTextSearchIndex(tableName, new FulltextSearchIndex(0, tableName, 0, index.KeyIndex, ((IEnumerable<FulltextIndexColumn>) index.Columns.Select<FullTextSearchIndexColumn, FulltextIndexColumn>((Func<FullTextSearchIndexColumn, FulltextIndexColumn>) (c => new FulltextIndexColumn(c.ColumnName, c.TypeColumn, c.LanguageTerm)))).ToArray<FulltextIndexColumn>(), index.StopList, (string) null, SQLDdlTracker.Convert(index.ChangeTracking), FulltextSearchIndex.eCrawlType.Unknown, true), (QuerySyntax.Database) null);
  }

  public void AlterFullTextSearchIndex(
    IConnection conn,
    string tableName,
    List<FullTextSearchIndexColumn> add,
    List<string> remove)
  {
    // add1 stays null when add is null; remove is handled the same way inline. A caller can
    // therefore add only, remove only or both.
    FulltextIndexColumn[] add1 = (FulltextIndexColumn[]) null;
    if (add != null)
      add1 = ((IEnumerable<FulltextIndexColumn>) add.Select<FullTextSearchIndexColumn, FulltextIndexColumn>((Func<FullTextSearchIndexColumn, FulltextIndexColumn>) (column => new FulltextIndexColumn(column.ColumnName, column.TypeColumn, column.LanguageTerm)))).ToArray<FulltextIndexColumn>();
    this.Schema.AlterFullTextSearchIndex(tableName, add1, remove == null ? (string[]) null : remove.ToArray(), (QuerySyntax.Database) null);
  }

  public void DropFullTextSearchIndex(IConnection conn, string tableName)
  {
    this.Schema.DropFullTextSearchIndex(tableName, (QuerySyntax.Database) null);
  }

  public Dictionary<string, SchemaTableInfo> GetAllSchemaTableInfo(
    IConnection c,
    string schema,
    bool includeConstraints)
  {
    MSSQLServer.Table[] allTables = this.Schema.GetAllTables(schema);
    // The result is keyed by table name case-insensitively. Two tables whose names differ only in
    // letter case would make Add throw ArgumentException.
    Dictionary<string, SchemaTableInfo> schemaTableInfo = new Dictionary<string, SchemaTableInfo>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
    // A null table array from the schema yields an empty dictionary rather than null.
    if (allTables != null)
    {
      foreach (MSSQLServer.Table table in allTables)
        schemaTableInfo.Add(table.Name, SQLDdlTracker.Convert(table, includeConstraints));
    }
    return schemaTableInfo;
  }

  public List<string> GetAllSchemaTableNames(IConnection c, string schema = null)
  {
    // The names are copied into a new List, so callers can change the returned list without
    // touching the schema's array.
    return new List<string>((IEnumerable<string>) this.Schema.GetTableNames(schema));
  }

  public SchemaTableInfo GetTableSchema(
    IConnection c,
    string tableName,
    bool includeConstraints,
    string schema = null)
  {
    // Reads from the current schema. A null table from GetTable comes back as null because Convert
    // checks for it.
    return SQLDdlTracker.Convert(this.Schema.GetTable(tableName, schema), includeConstraints);
  }

  public SchemaTableInfo GetOriginalTableSchema(
    IConnection c,
    string tableName,
    bool includeConstraints,
    string schema = null)
  {
    // Same conversion as GetTableSchema, but the table is read from the schema returned by
    // GetRootSchema rather than from the current one.
    return SQLDdlTracker.Convert(this.Schema.GetRootSchema().GetTable(tableName, schema), includeConstraints);
  }

  public FullTextSearchIndex GetTableFullTextIndex(IConnection c, string tableName)
  {
    return SQLDdlTracker.Convert(this.Schema.GetTableFullTextIndex(tableName, (QuerySyntax.Database) null));
  }

  public ColumnConstraint GetTablePrimaryKeyConstraint(IConnection c, string tableName, string schema = null)
  {
    // A null constraint from the schema comes back as null.
    return SQLDdlTracker.Convert(this.Schema.GetTablePrimaryKeyConstraint(tableName, schema));
  }

  public ColumnConstraint[] GetTablePrimaryKeyUniqueConstraint(
    IConnection c,
    string tableName,
    string schema = null)
  {
    // A null array from the schema comes back as null. Otherwise each KeyConstraint becomes a
    // ColumnConstraint with no default value definition.
    return SQLDdlTracker.Convert(this.Schema.GetTablePrimaryKeyUniqueConstraint(tableName, schema));
  }

  public bool TableExists(
    IConnection connection,
    string tableName,
    bool isViewIncluded = false,
    string schema = null)
  {
    return this.Schema.TableExists(tableName, isViewIncluded, schema);
  }

  /// <summary>
  /// This overload has no view flag and forwards to the schema's two-argument TableExists, whose
  /// first argument it names tableOrViewName.
  /// </summary>
  public bool TableExists(IConnection connection, string tableOrViewName, string schema)
  {
    return this.Schema.TableExists(tableOrViewName, schema);
  }

  public bool ViewExists(IConnection connection, string viewName, string schema = null)
  {
    return this.Schema.ViewExists(viewName, schema);
  }

  public bool ConstraintExists(
    IConnection connection,
    string tableName,
    string constraintName,
    string schema = null)
  {
    return this.Schema.ConstraintExists(tableName, constraintName, schema);
  }

  public bool ColumnExists(
    IConnection connection,
    string tableName,
    string columnName,
    string schema = null)
  {
    return this.Schema.ColumnExists(tableName, columnName, schema);
  }

  public string[] GetColumnNames(IConnection connection, string tableName, string schema = null)
  {
    return this.Schema.GetColumnNames(tableName, schema);
  }

  public bool IndexExists(IConnection connection, string tableName, string indexName)
  {
    return this.Schema.IndexExists(tableName, indexName, (QuerySyntax.Database) null);
  }

  public bool ClusteredIndexExists(IConnection connection, string tableName)
  {
    return this.Schema.ClusteredIndexExists(tableName, (QuerySyntax.Database) null);
  }

  public bool FullTextIndexExists(IConnection connection, string tableName)
  {
    return this.Schema.FullTextIndexExists(tableName, (QuerySyntax.Database) null);
  }

  /// <summary>
  /// Keeps only the indexes whose every key column is a field of tableMeta. Results are keyed
  /// case-insensitively by index name, so duplicate names differing only by case throw.
  /// </summary>
  public Dictionary<string, SchemaIndexInfo> GetEditableIndexes(
    ITableMetaData tableMeta,
    ISessionContext sessionContext,
    IConnection outerConnection = null)
  {
    MSSQLServer.Index[] indexes = this.Schema.GetTable(((ITableMetaDataBrief) tableMeta).TableName, (QuerySyntax.Database) null).Indexes;
    Dictionary<string, SchemaIndexInfo> editableIndexes = new Dictionary<string, SchemaIndexInfo>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
    foreach (MSSQLServer.Index index in indexes)
    {
      // index1 counts the leading key columns found in tableMeta.Fields, and the loop stops at the
      // first column that is missing. For example, an index on (A, B) where only A is a field
      // stops at 1 of 2 and is left out. An index with zero key columns passes, since 0 equals
      // Length. Included columns are not checked here.
      int index1 = 0;
      while (index1 < index.Columns.Length && tableMeta.Fields.ContainsKey(index.Columns[index1].Name))
        ++index1;
      if (index1 == index.Columns.Length)
        editableIndexes.Add(index.Name, SQLDdlTracker.Convert(index));
    }
    return editableIndexes;
  }

  public void CreateInsteadOfUpdateTrigger(
    string triggerName,
    ITableMetaData viewTable,
    ISessionContext context,
    IConnection connection,
    IEnumerable<string> languagePacks)
  {
    // Each instead-of trigger method follows the same order. It builds the trigger body with the
    // matching CreateInsteadOf*Trigger builder into a fresh SQLBuilder. Only then does it read
    // builder.ToString() and register the trigger on the view's table name, together with the
    // builder's GetTables result, the matching DmlOperation and true.
    CreateInsteadOfUpdateTrigger updateTrigger = new CreateInsteadOfUpdateTrigger(triggerName, viewTable, context, connection, languagePacks);
    SQLBuilder builder = new SQLBuilder();
    updateTrigger.BuildSQL(builder);
    this.Schema.CreateTrigger(((ITableMetaDataBrief) viewTable).TableName, triggerName, updateTrigger.GetTables(), builder.ToString(), DmlOperation.Update, true);
  }

  public void CreateInsteadOfInsertTrigger(
    string triggerName,
    ITableMetaData viewTable,
    ISessionContext context,
    IConnection connection,
    IEnumerable<string> languagePacks)
  {
    // Same sequence as the update trigger, with DmlOperation.Insert.
    CreateInsteadOfInsertTrigger insertTrigger = new CreateInsteadOfInsertTrigger(triggerName, viewTable, context, connection, languagePacks);
    SQLBuilder builder = new SQLBuilder();
    insertTrigger.BuildSQL(builder);
    this.Schema.CreateTrigger(((ITableMetaDataBrief) viewTable).TableName, triggerName, insertTrigger.GetTables(), builder.ToString(), DmlOperation.Insert, true);
  }

  public void CreateInsteadOfDeleteTrigger(
    string triggerName,
    ITableMetaData viewTable,
    ISessionContext context,
    IConnection connection,
    IEnumerable<string> languagePacks)
  {
    // Same sequence as the update trigger, with DmlOperation.Delete.
    CreateInsteadOfDeleteTrigger instadOfDeleteTrigger = new CreateInsteadOfDeleteTrigger(triggerName, viewTable, context, connection, languagePacks);
    SQLBuilder builder = new SQLBuilder();
    instadOfDeleteTrigger.BuildSQL(builder);
    this.Schema.CreateTrigger(((ITableMetaDataBrief) viewTable).TableName, triggerName, instadOfDeleteTrigger.GetTables(), builder.ToString(), DmlOperation.Delete, true);
  }

  /// <summary>
  /// Arguments arrive as trigger then table, but Schema.DropTrigger takes table then trigger, as in
  /// DropObjectIfExists. Unlike DropObjectIfExists, there is no existence check first.
  /// </summary>
  public void DropTrigger(IConnection connection, string triggerName, string tableName)
  {
    this.Schema.DropTrigger(tableName, triggerName, (QuerySyntax.Database) null);
  }

  public int GetIndexKeySize(IConnection connection, string indexName, string tableName)
  {
    return 0;
  }

  public Dictionary<string, SchemaIndexInfo> GetTableIndexes(
    IConnection connection,
    string tableName,
    bool includeConstraints,
    string schema = null)
  {
    // ToDictionary uses the default comparer, so keys here are case-sensitive, unlike
    // GetEditableIndexes and GetAllSchemaTableInfo. Duplicate index names throw ArgumentException.
    return Enumerable.ToDictionary<MSSQLServer.Index, string, SchemaIndexInfo>((IEnumerable<MSSQLServer.Index>) this.Schema.GetTable(tableName, schema).Indexes, (Func<MSSQLServer.Index, string>) (i => i.Name), (Func<MSSQLServer.Index, SchemaIndexInfo>) (i => SQLDdlTracker.Convert(i)));
  }

  /// <summary>
  /// Numbers carry precision and scale but no length. Text carries its length but no precision or
  /// scale. Every other type gets length -1 when its SQL type name ends in "(max)" in any letter
  /// case, and no length otherwise. Collation is always null.
  /// </summary>
  private static MSSQLServer.Column Convert(DBColumn col)
  {
    // A null column converts to null. CreateTable and AddColumn then set IsInDatabase on the
    // result, so a null there would throw NullReferenceException.
    if (col == null)
      return (MSSQLServer.Column) null;
    if ((object) col is DBColumnNumber)
    {
      DBColumnNumber dbColumnNumber = (DBColumnNumber) (object) col;
      // Precision is cast to byte. In the default unchecked context a value above 255 wraps, for
      // example 300 becomes 44.
      return new MSSQLServer.Column(col.Name, DBDataTypeMetaData.DBDataTypeToSqlType(col.DataType), new int?(), new byte?((byte) dbColumnNumber.Precision), new int?(dbColumnNumber.Scale), dbColumnNumber.Nullable, (string) null);
    }
    if ((object) col is DBColumnText)
    {
      DBColumnText dbColumnText = (DBColumnText) (object) col;
      return new MSSQLServer.Column(col.Name, DBDataTypeMetaData.DBDataTypeToSqlType(col.DataType), new int?(dbColumnText.Length), new byte?(), new int?(), dbColumnText.Nullable, (string) null);
    }
    string sqlDataType1 = DBDataTypeMetaData.DBDataTypeToSqlType(col.DataType);
    // For example, a type whose SQL name is "nvarchar(MAX)" gets length -1, while one named "int"
    // gets a null length.
    int? length = sqlDataType1.EndsWith("(max)", StringComparison.OrdinalIgnoreCase) ? new int?(-1) : new int?();
    return new MSSQLServer.Column(col.Name, sqlDataType1, length, new byte?(), new int?(), col.Nullable, (string) null);
  }

  private static MSSQLServer.DefaultConstraint ConvertToDefaultConstraint(ColumnConstraint constraint)
  {
    if (constraint == null)
      return (MSSQLServer.DefaultConstraint) null;
    // Only the first entry of constraint.columns becomes the constraint's column. An empty list
    // makes the indexer throw ArgumentOutOfRangeException.
    return new MSSQLServer.DefaultConstraint(constraint.name, 0, (string) null, MSSQLServer.DbObject.ObjectType.DefaultConstraint, 0, DateTime.UtcNow, new DateTime(0L, DateTimeKind.Utc), constraint.columns[0], constraint.defaultValueDefinition, true);
  }

  private static KeyConstraint ConvertToPrimaryKeyConstraint(ColumnConstraint constraint)
  {
    if (constraint == null)
      return (KeyConstraint) null;
    // The primary key and unique converters differ only in the object type. Both copy all columns
    // in order and take clustering from constraint.clustered.
    return new KeyConstraint(constraint.name, 0, (string) null, MSSQLServer.DbObject.ObjectType.PrimaryKey, 0, DateTime.UtcNow, new DateTime(0L, DateTimeKind.Utc), constraint.columns.ToArray(), constraint.clustered);
  }

  private static KeyConstraint ConvertToUniqueConstraint(ColumnConstraint constraint)
  {
    if (constraint == null)
      return (KeyConstraint) null;
    return new KeyConstraint(constraint.name, 0, (string) null, MSSQLServer.DbObject.ObjectType.UniqueKey, 0, DateTime.UtcNow, new DateTime(0L, DateTimeKind.Utc), constraint.columns.ToArray(), constraint.clustered);
  }

  private static MSSQLServer.ForeignKeyConstraint ConvertToForeignKeyConstraint(ForeignKeyConstraint constraint)
  {
    if (constraint == null)
      return (MSSQLServer.ForeignKeyConstraint) null;
    // Copies columns and referenced columns in order. OnUpdate and OnDelete go through the
    // ReferenceAction Convert overload, so an action outside the four named ones becomes -1.
    return new MSSQLServer.ForeignKeyConstraint(constraint.ConstraintName, 0, (string) null, MSSQLServer.DbObject.ObjectType.ForeignKey, 0, DateTime.UtcNow, new DateTime(0L, DateTimeKind.Utc), constraint.Columns.ToArray(), constraint.ReferencedTable, (string) null, constraint.ReferencedColumns.ToArray(), SQLDdlTracker.Convert(constraint.OnUpdate), SQLDdlTracker.Convert(constraint.OnDelete), false, true);
  }

  /// <summary>
  /// Splits table.Constraints by kind into the default, primary key, unique and foreign key
  /// collections. It then adds columns and indexes under their names, optionally folds key
  /// constraints into the index map, and finally adds the triggers. A null table gives null.
  /// </summary>
  private static SchemaTableInfo Convert(MSSQLServer.Table table, bool includeConstraints)
  {
    if (table == null)
      return (SchemaTableInfo) null;
    SchemaTableInfo schemaTableInfo = new SchemaTableInfo();
    schemaTableInfo.name = table.Name;
    schemaTableInfo.defaultValueConstraints = new List<ColumnConstraint>(Enumerable.Select<MSSQLServer.Constraint, ColumnConstraint>(Enumerable.Where<MSSQLServer.Constraint>((IEnumerable<MSSQLServer.Constraint>) table.Constraints, (Func<MSSQLServer.Constraint, bool>) (c => c.IsDefaultConstraint)), (Func<MSSQLServer.Constraint, ColumnConstraint>) (c => SQLDdlTracker.Convert((MSSQLServer.DefaultConstraint) c))));
    // SingleOrDefault makes a table with no primary key give null, while two primary key
    // constraints throw InvalidOperationException.
    schemaTableInfo.primaryKeyConstraint = Enumerable.SingleOrDefault<ColumnConstraint>(Enumerable.Select<MSSQLServer.Constraint, ColumnConstraint>(Enumerable.Where<MSSQLServer.Constraint>((IEnumerable<MSSQLServer.Constraint>) table.Constraints, (Func<MSSQLServer.Constraint, bool>) (c => c.IsPrimaryKey)), (Func<MSSQLServer.Constraint, ColumnConstraint>) (c => SQLDdlTracker.Convert((KeyConstraint) c))));
    schemaTableInfo.uniqueConstraints = new List<ColumnConstraint>(Enumerable.Select<MSSQLServer.Constraint, ColumnConstraint>(Enumerable.Where<MSSQLServer.Constraint>((IEnumerable<MSSQLServer.Constraint>) table.Constraints, (Func<MSSQLServer.Constraint, bool>) (c => c.IsUniqueConstraint)), (Func<MSSQLServer.Constraint, ColumnConstraint>) (c => SQLDdlTracker.Convert((KeyConstraint) c))));
    schemaTableInfo.foreignKeyConstraints = new List<ForeignKeyConstraint>(Enumerable.Select<MSSQLServer.Constraint, ForeignKeyConstraint>(Enumerable.Where<MSSQLServer.Constraint>((IEnumerable<MSSQLServer.Constraint>) table.Constraints, (Func<MSSQLServer.Constraint, bool>) (c => c.IsForeignKey)), (Func<MSSQLServer.Constraint, ForeignKeyConstraint>) (c => SQLDdlTracker.Convert((MSSQLServer.ForeignKeyConstraint) c))));
    schemaTableInfo.fullTextIndex = SQLDdlTracker.Convert(table.FulltextSearchIndex);
    MSSQLServer.DbObject.ObjectType type = table.Type;
    // TypeDescription is the enum member name, for example "Table" for ObjectType.Table.
    schemaTableInfo.TypeDescription = type.ToString();
    foreach (MSSQLServer.Column column in table.Columns)
      schemaTableInfo.columns.Add(column.Name, SQLDdlTracker.Convert(column));
    foreach (MSSQLServer.Index index in table.Indexes)
      schemaTableInfo.indexes.Add(index.Name, SQLDdlTracker.Convert(index));
    // With includeConstraints, each primary key or unique constraint whose name is not already an
    // index key is added as an index built by ConvertToIndex. A constraint backed by a same-named
    // index therefore appears only once.
    if (includeConstraints)
    {
      // Where is evaluated lazily against schemaTableInfo.indexes while the loop adds to it. A
      // second constraint with the same name as one just added is therefore filtered out instead
      // of making Add throw.
      foreach (MSSQLServer.Constraint constraint in Enumerable.Where<MSSQLServer.Constraint>((IEnumerable<MSSQLServer.Constraint>) table.Constraints, (Func<MSSQLServer.Constraint, bool>) (w => !schemaTableInfo.indexes.ContainsKey(w.Name))))
      {
        if (constraint.IsPrimaryKey || constraint.IsUniqueConstraint)
          schemaTableInfo.indexes.Add(constraint.Name, SQLDdlTracker.ConvertToIndex((KeyConstraint) constraint));
      }
    }
    // Each trigger is tagged with this table's name, since Convert takes the table name from its
    // argument rather than from the trigger.
    foreach (MSSQLServer.Trigger trigger in table.Triggers)
      schemaTableInfo.triggers.Add(SQLDdlTracker.Convert(table.Name, trigger));
    return schemaTableInfo;
  }

  private static SchemaColumnInfo Convert(MSSQLServer.Column column)
  {
    // Copies type, nullability, length, precision, scale, collation (as sqlCharacterSet) and the
    // IsInDatabase flag. A null column gives null.
    return column == null ? (SchemaColumnInfo) null : new SchemaColumnInfo()
    {
      name = column.Name,
      sqlType = column.DataType,
      nullable = column.IsNullable,
      length = column.Length,
      precision = column.NumericPrecision,
      scale = column.NumericScale,
      sqlCharacterSet = column.CollationName,
      IsInDatabase = column.IsInDatabase
    };
  }

  private static ColumnConstraint Convert(MSSQLServer.DefaultConstraint constraint)
  {
    if (constraint == null)
      return (ColumnConstraint) null;
    // The constraint's single column is wrapped in a one-item list, and clustered is always false
    // for default constraints.
    return new ColumnConstraint()
    {
      name = constraint.Name,
      columns = new List<string>() { constraint.Column },
      clustered = false,
      defaultValueDefinition = constraint.DefaultValueDefinition
    };
  }

  private static ColumnConstraint Convert(KeyConstraint constraint)
  {
    if (constraint == null)
      return (ColumnConstraint) null;
    // Columns are copied into a new list, clustering comes from IsClusteredIndex, and there is no
    // default value definition.
    return new ColumnConstraint()
    {
      name = constraint.Name,
      columns = new List<string>((IEnumerable<string>) constraint.Columns),
      clustered = constraint.IsClusteredIndex,
      defaultValueDefinition = (string) null
    };
  }

  private static ColumnConstraint[] Convert(KeyConstraint[] constraints)
  {
    if (constraints == null)
      return (ColumnConstraint[]) null;
    // Same mapping as the single KeyConstraint converter, applied per element in order. A null
    // element would throw NullReferenceException inside the lambda.
    return Enumerable.ToArray<ColumnConstraint>(Enumerable.Select<KeyConstraint, ColumnConstraint>((IEnumerable<KeyConstraint>) constraints, (Func<KeyConstraint, ColumnConstraint>) (constraint => new ColumnConstraint()
    {
      name = constraint.Name,
      columns = new List<string>((IEnumerable<string>) constraint.Columns),
      clustered = constraint.IsClusteredIndex,
      defaultValueDefinition = (string) null
    })));
  }

  /// <summary>
  /// Presents a primary key or unique constraint as an index. It is always unique, clustered or
  /// nonclustered by IsClusteredIndex, not disabled and has an empty filter.
  /// </summary>
  private static SchemaIndexInfo ConvertToIndex(KeyConstraint constraint)
  {
    if (constraint == null)
      return (SchemaIndexInfo) null;
    List<SchemaIndexColumn> columns = new List<SchemaIndexColumn>();
    int num = 1;
    // Key ordinals start at 1 in constraint column order, all ascending and none included; for
    // example, columns (Id, Code) give ordinals 1 and 2.
    foreach (string column in constraint.Columns)
    {
      // index takes the current ordinal before num advances, the same as num++.
      int index = num;
      num = index + 1;
      columns.Add(new SchemaIndexColumn()
      {
        Name = column,
        IsDescending = false,
        KeyOrdinal = index,
        IsIncluded = false
      });
    }
    return new SchemaIndexInfo()
    {
      Name = constraint.Name,
      Columns = columns,
      FilterExpression = "",
      IsDisabled = false,
      IsUnique = constraint.IsUniqueConstraint || constraint.IsPrimaryKey,
      IsPrimaryKey = constraint.IsPrimaryKey,
      Type = constraint.IsClusteredIndex ? IndexType.Clustered : IndexType.Nonclustered
    };
  }

  private static MSSQLServer.ForeignKeyConstraint.ReferenceAction Convert(
    ForeignKeyConstraint.ReferenceAction action)
  {
    // Maps the four shared actions by name; any other value becomes -1 cast to the target enum.
    switch (action)
    {
      case ForeignKeyConstraint.ReferenceAction.NoAction:
        return MSSQLServer.ForeignKeyConstraint.ReferenceAction.NoAction;
      case ForeignKeyConstraint.ReferenceAction.Cascade:
        return MSSQLServer.ForeignKeyConstraint.ReferenceAction.Cascade;
      case ForeignKeyConstraint.ReferenceAction.SetDefault:
        return MSSQLServer.ForeignKeyConstraint.ReferenceAction.SetDefault;
      case ForeignKeyConstraint.ReferenceAction.SetNull:
        return MSSQLServer.ForeignKeyConstraint.ReferenceAction.SetNull;
      default:
        return (MSSQLServer.ForeignKeyConstraint.ReferenceAction) (-1);
    }
  }

  private static ForeignKeyConstraint.ReferenceAction Convert(
    MSSQLServer.ForeignKeyConstraint.ReferenceAction action)
  {
    // Inverse of the mapping above; any other value likewise becomes -1 cast to the target enum.
    switch (action)
    {
      case MSSQLServer.ForeignKeyConstraint.ReferenceAction.NoAction:
        return ForeignKeyConstraint.ReferenceAction.NoAction;
      case MSSQLServer.ForeignKeyConstraint.ReferenceAction.Cascade:
        return ForeignKeyConstraint.ReferenceAction.Cascade;
      case MSSQLServer.ForeignKeyConstraint.ReferenceAction.SetDefault:
        return ForeignKeyConstraint.ReferenceAction.SetDefault;
      case MSSQLServer.ForeignKeyConstraint.ReferenceAction.SetNull:
        return ForeignKeyConstraint.ReferenceAction.SetNull;
      default:
        return (ForeignKeyConstraint.ReferenceAction) (-1);
    }
  }

  private static ForeignKeyConstraint Convert(MSSQLServer.ForeignKeyConstraint constraint)
  {
    if (constraint == null)
      return (ForeignKeyConstraint) null;
    // OnDelete and OnUpdate go through the ReferenceAction overload, and both column lists are
    // copied into new lists.
    return new ForeignKeyConstraint()
    {
      ConstraintName = constraint.Name,
      Columns = new List<string>((IEnumerable<string>) constraint.Columns),
      OnDelete = SQLDdlTracker.Convert(constraint.OnDelete),
      OnUpdate = SQLDdlTracker.Convert(constraint.OnUpdate),
      ReferencedColumns = new List<string>((IEnumerable<string>) constraint.ReferencedColumns),
      ReferencedTable = constraint.ReferencedTable
    };
  }

  private static IndexType Convert(MSSQLServer.Index.IndexType type)
  {
    // Only Clustered and Nonclustered have counterparts; every other index type becomes
    // Unsupported.
    if (type == MSSQLServer.Index.IndexType.Clustered)
      return IndexType.Clustered;
    return type == MSSQLServer.Index.IndexType.Nonclustered ? IndexType.Nonclustered : IndexType.Unsupported;
  }

  /// <summary>
  /// Key columns get ordinals from 1 in order, with their sort direction. Included columns follow
  /// with ordinal 0 and IsIncluded set, so within this result KeyOrdinal 0 marks a non-key column.
  /// For example, keys (A descending, B) with C included give A:1 descending, B:2 and C:0 included.
  /// </summary>
  private static SchemaIndexInfo Convert(MSSQLServer.Index index)
  {
    if (index == null)
      return (SchemaIndexInfo) null;
    List<SchemaIndexColumn> columns = new List<SchemaIndexColumn>();
    int num = 1;
    foreach (KeyColumn column in index.Columns)
    {
      int index1 = num;
      num = index1 + 1;
      columns.Add(new SchemaIndexColumn()
      {
        Name = column.Name,
        IsDescending = column.SortOrder == SortOrder.Descending,
        KeyOrdinal = index1,
        IsIncluded = false
      });
    }
    // A null IncludedColumns adds nothing and is not treated as an error.
    if (index.IncludedColumns != null)
    {
      foreach (string includedColumn in index.IncludedColumns)
        columns.Add(new SchemaIndexColumn()
        {
          Name = includedColumn,
          IsDescending = false,
          KeyOrdinal = 0,
          IsIncluded = true
        });
    }
    return new SchemaIndexInfo()
    {
      Name = index.Name,
      Columns = columns,
      FilterExpression = index.FilterExpression,
      IsDisabled = index.IsDisabled,
      IsUnique = index.IsUnique,
      Type = SQLDdlTracker.Convert(index.Type)
    };
  }

  private static SchemaTriggerInfo Convert(string tableName, MSSQLServer.Trigger trigger)
  {
    // TableName comes from the argument while Schema comes from the trigger's own SchemaName.
    return trigger == null ? (SchemaTriggerInfo) null : new SchemaTriggerInfo()
    {
      Name = trigger.Name,
      Definition = trigger.Definition,
      Schema = trigger.SchemaName,
      TableName = tableName
    };
  }

  private static FulltextSearchIndex.eChangeTrackingState Convert(
    FullTextSearchIndex.ChangeTrackingValues value)
  {
    // Maps Auto, Manual and Off by name; any other value, including OffNoPopulation, becomes -1
    // cast to eChangeTrackingState.
    switch (value)
    {
      case FullTextSearchIndex.ChangeTrackingValues.Auto:
        return FulltextSearchIndex.eChangeTrackingState.Auto;
      case FullTextSearchIndex.ChangeTrackingValues.Manual:
        return FulltextSearchIndex.eChangeTrackingState.Manual;
      case FullTextSearchIndex.ChangeTrackingValues.Off:
        return FulltextSearchIndex.eChangeTrackingState.Off;
      default:
        return (FulltextSearchIndex.eChangeTrackingState) (-1);
    }
  }

  private static FullTextSearchIndex.ChangeTrackingValues Convert(
    FulltextSearchIndex.eChangeTrackingState value)
  {
    // Any state other than Auto, Manual or Off maps to OffNoPopulation. OffNoPopulation therefore
    // survives a round trip: forward it becomes -1, and back it becomes OffNoPopulation again.
    switch (value)
    {
      case FulltextSearchIndex.eChangeTrackingState.Auto:
        return FullTextSearchIndex.ChangeTrackingValues.Auto;
      case FulltextSearchIndex.eChangeTrackingState.Manual:
        return FullTextSearchIndex.ChangeTrackingValues.Manual;
      case FulltextSearchIndex.eChangeTrackingState.Off:
        return FullTextSearchIndex.ChangeTrackingValues.Off;
      default:
        return FullTextSearchIndex.ChangeTrackingValues.OffNoPopulation;
    }
  }

  private static FullTextSearchIndex Convert(FulltextSearchIndex ftIndex)
  {
    if (ftIndex == null)
      return (FullTextSearchIndex) null;
    // A null TypeColumnName becomes an empty string, and a null Language becomes an empty string
    // instead of its ToString text.
    return new FullTextSearchIndex()
    {
      KeyIndex = ftIndex.KeyIndexName,
      Columns = new List<FullTextSearchIndexColumn>(Enumerable.Select<FulltextIndexColumn, FullTextSearchIndexColumn>((IEnumerable<FulltextIndexColumn>) ftIndex.Columns, (Func<FulltextIndexColumn, FullTextSearchIndexColumn>) (i => new FullTextSearchIndexColumn(i.Name)
      {
        TypeColumn = i.TypeColumnName ?? "",
        LanguageTerm = i.Language != null ? i.Language.ToString() : ""
      }))),
      ChangeTracking = SQLDdlTracker.Convert(ftIndex.ChangeTrackingState),
      StopList = ftIndex.StopList
    };
  }

  public void ExecuteSPtoStoreDiscoveryId(IConnection connection, string discoverIdsJson)
  {
    // One command is reused for two executions, the text query first and then the stored procedure
    // call. CommandType and CommandText are both switched before the second execution.
    using (System.Data.Common.DbCommand command = connection.CreateCommand())
    {
      command.CommandType = System.Data.CommandType.Text;
      command.CommandText = "select schema_name() as schema_name";
      command.ExecuteScalar();
      command.CommandType = System.Data.CommandType.StoredProcedure;
      command.CommandText = "sp_InsertOrUpdateDiscoveryIds";
      // The @objname parameter is added only after the text query has run, so that query executes
      // with no parameters, and the procedure call receives the JSON text as a single string
      // input.
      System.Data.Common.DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = "@objname";
      parameter.Direction = System.Data.ParameterDirection.Input;
      parameter.DbType = System.Data.DbType.String;
      parameter.Value = (object) discoverIdsJson;
      command.Parameters.Add((object) parameter);
      command.ExecuteNonQuery();
    }
  }
}
