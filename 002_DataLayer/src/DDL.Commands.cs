/*
 * Builds SQL Server DDL statements as objects. Each command class collects names, columns or
 * constraint details through its constructor and adder methods, and writes the statement text into
 * a SQLBuilder when BuildSQL is called; constructors and adders check nothing, so any error only
 * shows up at build time. Most identifiers and definitions are inserted verbatim, while a few
 * commands double single quotes or closing brackets where a name sits inside a literal or inside
 * brackets. Commands given an IConnection store it in the inherited Connection, and the full-text
 * builders read a system setting through it. The classes further down are plain data holders
 * describing index columns, full-text indexes, constraints and schema information.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using MingedObjects;
using System.Linq;
using static DataLayer.DBMigration;

namespace DataLayer
{
    /// <summary>
    /// Emits drop table followed by the name exactly as given, so any schema prefix or quoting must
    /// already be part of it.
    /// </summary>
    public class DropTable : CommandNonQuery
    {
        private string m_name;
        public DropTable(string name)
        {
            m_name = name;
        }
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString("drop table " + m_name);
        }
    }

    public class DropDatabase : CommandNonQuery
    {
        private string m_name;
        public DropDatabase(string name)
        {
            m_name = name;
        }
        public override void BuildSQL(SQLBuilder sql)
        {
            // Switching to restricted_user with rollback immediate first rolls back and
            // disconnects ordinary users' sessions, which would otherwise block the drop. Both
            // statements go out in one batch, separated by a semicolon.
            sql.AddString("alter database [" + m_name + "] set restricted_user with rollback immediate;drop database [" + m_name + "]");
        }
    }

    /// <summary>
    /// Builds a CREATE TYPE ... AS TABLE statement for a user-defined table type, writing each
    /// column through its user-data-type definition rather than its table definition.
    /// </summary>
    public class CreateUdtTable : CommandNonQuery
    {
        private QuerySyntax.Table m_table;
        private List<DBColumn> m_columns;

        public CreateUdtTable(string name)
        {
            m_table = new QuerySyntax.Table(name);
            m_columns = new List<DBColumn>();
        }

        public CreateUdtTable(QuerySyntax.Table t)
        {
            // Wraps the given table through the Table(Table) constructor, whereas CreateIndex and
            // AddConstraintBase keep the passed instance itself.
            m_table = new QuerySyntax.Table(t);
            m_columns = new List<DBColumn>();
        }

        /// <summary>
        /// Stores the caller's column objects themselves, so changes made to them before BuildSQL
        /// still show up in the statement; the IEnumerable overload stores a Clone of each instead.
        /// </summary>
        public CreateUdtTable AddColumns(params DBColumn[] columns)
        {
            for (int i = 0, j = columns.Length; i < j; ++i)
            {
                m_columns.Add(columns[i]);
            }
            return this;
        }

        public CreateUdtTable AddColumns(IEnumerable<DBColumn> columns)
        {
            foreach (var c in columns)
            { 
                m_columns.Add((DBColumn)c.Clone());
            }
            return this;
        }

        /// <summary>
        /// Only the runtime type of o is used, through AddColumns(Type), so o must not be null and
        /// its values are never read.
        /// </summary>
        public CreateUdtTable AddColumns(object o)
        {
            return AddColumns(o.GetType());
        }

        public CreateUdtTable AddColumns(Type t)
        {
            DBFieldAttributeImpl.AddDBColumns(m_columns, t);
            return this;
        }

        private IEnumerable<DBColumn> Columns
        {
            get { return m_columns; }
        }

        /// <summary>
        /// The zero-column check happens only here, at build time. The output has the form CREATE
        /// TYPE &lt;table&gt; AS TABLE (&lt;col1&gt;,&lt;col2&gt;), with bare commas between the
        /// definitions.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            if(m_columns.Count == 0)
            {
                throw new Exception(S._S("CreateTable: can't create table with 0 columns"));
            }
            sql.AddString("CREATE TYPE ");
            sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" AS TABLE (");
            for (int i = 0, j = m_columns.Count; i < j; ++i)
            {
                if (i > 0)
                {
                    sql.AddString(",");
                }
                sql.AddString(m_columns[i].GetDefinitionForUserDataType());
            }
            sql.AddString(")");
        }
    }

    /// <summary>
    /// Same builder as CreateUdtTable, but it emits create table and each column's regular
    /// definition.
    /// </summary>
    public class CreateTable : CommandNonQuery
    {
        private QuerySyntax.Table m_table;
        private List<DBColumn> m_columns;

        public CreateTable(string name)
        {
            m_table = new QuerySyntax.Table(name);
            m_columns = new List<DBColumn>();
        }

        public CreateTable(QuerySyntax.Table t)
        {
            m_table = new QuerySyntax.Table(t);
            m_columns = new List<DBColumn>();
        }

        public CreateTable AddColumns(params DBColumn[] columns)
        {
            for (int i = 0, j = columns.Length; i < j; ++i)
            {
                m_columns.Add(columns[i]);
            }
            return this;
        }

        /// <summary>
        /// Clones each column, so later changes to the caller's objects do not reach this command;
        /// the params overload keeps the caller's instances.
        /// </summary>
        public CreateTable AddColumns(IEnumerable<DBColumn> columns)
        {
            foreach(var c in columns)
            { 
                m_columns.Add((DBColumn)c.Clone());
            }
            return this;
        }

        public CreateTable AddColumns(object o)
        {
            return AddColumns(o.GetType());
        }

        public CreateTable AddColumns(Type t)
        {
            DBFieldAttributeImpl.AddDBColumns(m_columns, t);
            return this;
        }

        private IEnumerable<DBColumn> Columns
        {
            get { return m_columns; }
        }

        /// <summary>
        /// Throws before writing anything when no columns were added. Otherwise it writes create
        /// table &lt;table&gt; (&lt;def1&gt;,&lt;def2&gt;).
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            if(m_columns.Count == 0)
            {
                throw new Exception(S._S("CreateTable: can't create table with 0 columns"));
            }
            sql.AddString("create table ");
            sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" (");
            for (int i = 0, j = m_columns.Count; i < j; ++i)
            {
                if (i > 0)
                {
                    sql.AddString(",");
                }
                sql.AddString(m_columns[i].GetDefinition());
            }
            sql.AddString(")");
        }
    }

    public class RenameTable : CommandNonQuery
    {
        private string m_oldName;
        private string m_newName;

        public RenameTable(string oldName, string newName)
        {
            m_oldName = oldName;
            m_newName = newName;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // Single quotes are doubled because both names sit inside the string literals passed
            // to sp_rename, so a'b is written as 'a''b'. A null name formats as an empty literal.
            sql.AddString(string.Format("exec sp_rename '{0}', '{1}'", m_oldName?.Replace("'", "''"), m_newName?.Replace("'", "''")));
        }
    }

    public class CreateTableView : CommandNonQuery
    {
        private string m_tableName;
        private string m_viewName;

        public CreateTableView(string tableName, string viewName)
        {
            m_tableName = tableName;
            m_viewName = viewName;
        }

        /// <summary>
        /// Both names go in unquoted; the view selects every column of the table.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString(string.Format("create view {0} as select * from {1}", m_viewName, m_tableName));
        }
    }

    /// <summary>
    /// A query whose select list, FROM part and clauses come from QuerySyntax, written as SELECT
    /// ... INTO &lt;table&gt;, so that running it creates and fills a new table.
    /// </summary>
    public class CreateTableFromQuery : QuerySyntax
    {
        private Table m_table;

        public CreateTableFromQuery(string tableName)
        {
            m_table = new Table(tableName);
            // Both constructors apply the query timeout from DDL.GetQueryTimeout to this command.
            this.Timeout = DDL.GetQueryTimeout();
        }

        public CreateTableFromQuery(Table t)
        {
            m_table = new Table(t);
            this.Timeout = DDL.GetQueryTimeout();
        }

        public void Execute()
        {
            this.ExecuteCommand();
        }

        public override void BuildSQL(SQLBuilder b)

        {
            CollectAliases(b);

            // INTO has to sit between the select list and FROM, so the target table is written
            // after BuildSelectList and before BuildFromList. CollectAliases runs before any of
            // the list builders.
            BuildSelectList(b, false);
            b.AddString("into");
            b.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            BuildFromList(b);
            BuildClauseList(b);

        }
    }
    /// <summary>
    /// Drops a dbo object only when the matching sys catalog view has a row for it, so a missing
    /// object is not an error. objectType is inserted unchanged both into the catalog view name and
    /// into the DROP statement.
    /// </summary>
    public class DropObjectIfExists : CommandNonQuery
    {
       
        private string objectName;
        private string objectType;
        private string sysObjectTableName;

        public DropObjectIfExists(string objectName, string objectType, IConnection connection, string sysObjectTableName = null)
        {
            this.objectName = objectName;
            this.objectType = objectType;
            if (!string.IsNullOrEmpty(sysObjectTableName))
            {
                this.sysObjectTableName = sysObjectTableName;
            }
            else
            {
                // Without an explicit catalog view, the object type plus "s" is used: "view" gives
                // sys.views and "procedure" gives sys.procedures.
                this.sysObjectTableName = objectType + "s";
            }
            Connection = connection;
        }

        public override void BuildSQL(SQLBuilder b)
        {
            // Closing brackets are doubled for the bracketed identifier, and single quotes are
            // additionally doubled inside the OBJECT_ID literal. So a]b'c becomes [dbo].[a]]b'c]
            // in DROP and N'[dbo].[a]]b''c]' in the check.
            string bracketedName = objectName?.Replace("]", "]]");
            b.AddString(String.Format("IF  EXISTS (SELECT * FROM sys.{0} WHERE object_id = OBJECT_ID(N'[dbo].[{1}]'))\r\n" +
                "DROP {2} [dbo].[{3}]", sysObjectTableName, bracketedName?.Replace("'", "''"), objectType, bracketedName));
        }
    }

    /// <summary>
    /// Drops a user-defined type only if sys.types lists it under the given schema, which defaults
    /// to dbo when null or empty.
    /// </summary>
    public sealed class DropUserDataTypeIfExists : CommandNonQuery
    {
        private string Name;
        private string Schema;
        public DropUserDataTypeIfExists(string name, IConnection connection, string schema = null)
        {
            Name = name;
            Schema = schema;
            Connection = connection;
        }

        public override void BuildSQL(SQLBuilder b)
        {
            string schema = string.IsNullOrEmpty(Schema) ? "dbo" : Schema;
            // Name and schema have single quotes doubled inside the literals and closing brackets
            // doubled inside the bracketed identifiers, so each one works in both places.
            b.AddString($"IF EXISTS ( SELECT * FROM sys.types WHERE name = '{Name?.Replace("'", "''")}' and SCHEMA_NAME(schema_id) = '{schema.Replace("'", "''")}' ) ");
            b.AddString($" DROP TYPE [{schema.Replace("]", "]]")}].[{Name?.Replace("]", "]]")}] ");
        }
    }

    /// <summary>
    /// Maps one view column to the table and column it comes from; TableSchema stays null when not
    /// given.
    /// </summary>
    public sealed class Table2ViewColumn
    {
        public string ViewColumn;
        public string TableSchema;
        public string Table;
        public string TableColumn;

        public Table2ViewColumn(string viewColumn, string table, string tableColumn, string tableSchema = null)
        {
            this.ViewColumn = viewColumn;
            this.Table = table;
            this.TableColumn = tableColumn;
            this.TableSchema = tableSchema;
        }
    }

    public class SimpleCommand : CommandNonQuery
    {
        private readonly string _cmd;

        public SimpleCommand(string cmd)
        {
            _cmd = cmd;
        }

        /// <summary>
        /// The text is passed through as it is, with no check or escaping.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString(_cmd);
        }
    }

    public class AddColumn : CommandNonQuery
    {
        private readonly string _tableName;
        private readonly DBColumn _column;

        public AddColumn(string tableName, DBColumn column)
        {
            _tableName = tableName;
            _column = column;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // When GetDefault returns a value, it is always written as a single-quoted literal
            // after the column definition, whatever the column's type.
            sql.AddString("alter table " + _tableName + " add " + _column.GetDefinition());
            var def = _column.GetDefault();
            if (def != null)
            {
                sql.AddString($" default '{def}'");
            }
        }
    }

    public class AlterColumn : CommandNonQuery
    {
        private string m_sTableName;
        private DBColumn m_column;

        public AlterColumn(string sTableName, DBColumn column)
        {
            m_sTableName = sTableName;
            m_column = column;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // Restates the column through the same GetDefinition text that create table uses.
            sql.AddString("alter table " + m_sTableName + " alter column " + m_column.GetDefinition());
        }
    }

    public class DropColumn : CommandNonQuery
    {
        private string m_sTableName;
        private string m_sColumnName;

        public DropColumn(string sTableName, string sColumnName)
        {
            m_sTableName = sTableName;
            m_sColumnName = sColumnName;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // Table and column names are inserted as given.
            sql.AddString("alter table " + m_sTableName + " drop column " + m_sColumnName);
        }
    }

    /// <summary>
    /// One key or included column of an index. bAscOrder starts true and is read only for key
    /// columns.
    /// </summary>
    public class IndexColumn
    {
        public string name;
        public bool bAscOrder = true;

        public IndexColumn()
        {
        }
    }

    /// <summary>
    /// Collects key and included columns and writes create [unique] clustered|nonclustered index
    /// [name] on &lt;table&gt; (&lt;keys&gt;), followed by an optional include (&lt;cols&gt;) and
    /// an optional where (&lt;condition&gt;).
    /// </summary>
    public class CreateIndex : CommandNonQuery
    {
        private readonly QuerySyntax.Table _table;
        private readonly string _indexName;
        private readonly string _condition;
        private readonly bool _isUnique;
        private readonly bool _isClustered;
        private readonly List<IndexColumn> _keyColumns = new List<IndexColumn>();
        private readonly List<IndexColumn> _includedColumns = new List<IndexColumn>();

        public CreateIndex(string tableName, string indexName, bool isUnique, string condition = null, bool clustered = false)
        {
            _table = new QuerySyntax.Table(tableName);
            _indexName = indexName;
            _isUnique = isUnique;
            _condition = condition;
            _isClustered = clustered;
        }

        public CreateIndex(QuerySyntax.Table table, string indexName, bool isUnique, string condition = null, bool clustered = false)
        {
            // Keeps the passed Table instance, while the string constructor builds a new one.
            _table = table;
            _indexName = indexName;
            _isUnique = isUnique;
            _condition = condition;
            _isClustered = clustered;
        }

        public void AddColumn(IndexColumn column)
        {
            _keyColumns.Add(column);
        }

        public void AddColumn(string columnName)
        {
            _keyColumns.Add(new IndexColumn { name = columnName });
        }

        public void AddColumns(params IndexColumn[] columns)
        {
            for (int i = 0, j = columns.Length; i < j; ++i)
            {
                _keyColumns.Add(columns[i]);
            }
        }
        
        /// <summary>
        /// The cast binds the call to the IEnumerable&lt;string&gt; overload; without it, the
        /// string[] argument would bind back to this params overload and recurse without end.
        /// </summary>
        public void AddColumns(params string[] columnNames)
        {
            AddColumns((IEnumerable<string>)columnNames);
        }

        public void AddColumns(IEnumerable<IndexColumn> columns)
        {
            _keyColumns.AddRange(columns);
        }

        public void AddColumns(IEnumerable<string> columnNames)
        {
            _keyColumns.AddRange(columnNames.Select(n => new IndexColumn { name = n }));
        }

        public void AddIncludedColumn(string columnName)
        {
           _includedColumns.Add(new IndexColumn { name = columnName });
        }

        public void AddIncludedColumn(IndexColumn column)
        {
            _includedColumns.Add(column);
        }

        /// <summary>
        /// Same cast as in the params AddColumns overloads, to reach the IEnumerable overload
        /// instead of calling itself.
        /// </summary>
        public void AddIncludedColumns(params IndexColumn[] columns)
        {
            AddIncludedColumns((IEnumerable<IndexColumn>)columns);
        }
        
        public void AddIncludedColumns(params string[] columnNames)
        {
            AddIncludedColumns((IEnumerable<string>)columnNames);
        }

        public void AddIncludedColumns(IEnumerable<IndexColumn> columns)
        {
            _includedColumns.AddRange(columns);
        }

        public void AddIncludedColumns(IEnumerable<string> columnNames)
        {
            _includedColumns.AddRange(columnNames.Select(n => new IndexColumn { name = n }));
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString("create ");
            if (_isUnique)
            {
                sql.AddString("unique ");
            }
            if (_isClustered)
            {

                sql.AddString("clustered ");
            }
            else
            {
                sql.AddString("nonclustered ");
            }
            sql.AddString("index ");
            // Only the index name is bracketed; the table and column names go in as given.
            sql.AddString("[" + _indexName + "]");
            sql.AddString(" on ");
            sql.AddText(_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" (");
            sql.AddString(ColumnsAsString(_keyColumns));
            sql.AddString(")");

            // INCLUDE lists bare column names, since included columns carry no sort order.
            if (_includedColumns.Any())
            {
                sql.AddString(" include (");
                sql.AddString(IncludesAsString(_includedColumns));
                sql.AddString(")");
            }

            // No space is written before where; the closing parenthesis before it already
            // separates the tokens, as in (a ASC)where (x > 0).
            if (!String.IsNullOrEmpty(_condition))
                sql.AddString("where (" + _condition + ")");
        }

        /// <summary>
        /// Key columns a ascending and b descending give "a ASC, b DESC".
        /// </summary>
        private static string ColumnsAsString(IEnumerable<IndexColumn> indexColumns)
        {
            return String.Join(", ",
                indexColumns.Select(c => c.name + " " + (c.bAscOrder ? "ASC" : "DESC")).ToArray());
        }

        private static string IncludesAsString(IEnumerable<IndexColumn> indexColumns)
        {
            return String.Join(", ", indexColumns.Select(c => c.name).ToArray());
        }
    }

    /// <summary>
    /// Declared without an access modifier, so it is visible only inside its assembly.
    /// </summary>
    class DropIndex : CommandNonQuery
    {
        private readonly string _tableName;
        private readonly string _indexName;

        public DropIndex(string tableName, string indexName)
        {
            _tableName = tableName;
            _indexName = indexName;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // An index that backs a primary key or unique constraint can only be removed by
            // dropping the constraint, so the first guarded statement handles that case and the
            // second drops an ordinary index. The flag conditions exclude each other, so at most
            // one statement acts, and a missing index does nothing.
            sql.AddString(String.Format(
                "IF EXISTS (SELECT * FROM sys.indexes WHERE (is_unique_constraint=1 OR is_primary_key=1) AND object_id = OBJECT_ID('{0}') AND name = '{1}') " +
                "ALTER TABLE {0} DROP CONSTRAINT {1}; ",
                _tableName, _indexName));
            sql.AddString(String.Format(
                "IF EXISTS (SELECT * FROM sys.indexes WHERE is_unique_constraint=0 AND is_primary_key=0 AND object_id = OBJECT_ID('{0}') AND name = '{1}') " +
                "DROP INDEX {1} ON {0};",
                _tableName, _indexName));
        }
    }

    public class CreateDefaultFullTextCatalog : CommandNonQuery
    {
        public override void BuildSQL(SQLBuilder b)
        {
            // Creates a full-text catalog named ftCatalog and makes it the default. Full-text
            // indexes created without a catalog clause, like those built by
            // CreateFullTextSearchIndex, go into that default catalog.
            b.AddString("create fulltext catalog ftCatalog as default");
        }
    }

    public class CreateFullTextSearchIndex : CommandNonQuery
    {
        private string m_tableName;
        private FullTextSearchIndex m_index;

        public CreateFullTextSearchIndex(string tableName, FullTextSearchIndex index, IConnection connection)
        {
            m_tableName = tableName;
            m_index = index;
            Connection = connection;
        }

        /// <summary>
        /// Writes create fulltext index on &lt;table&gt; (&lt;columns&gt;) key index
        /// &lt;KeyIndex&gt;. No catalog is named, so a default full-text catalog must already
        /// exist.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            StringBuilder b = new StringBuilder();
            b.Append("create fulltext index on ");
            b.Append(m_tableName);
            b.Append(" (");
            bool first = true;
            foreach (var column in m_index.Columns)
            {
                if (!first)
                {
                    b.Append(", ");
                }
                b.Append(column.ColumnName);
                if (!string.IsNullOrEmpty(column.TypeColumn))
                {
                    b.Append(" TYPE COLUMN ");
                    b.Append(column.TypeColumn);
                }
                if (!string.IsNullOrEmpty(column.LanguageTerm))
                {
                    b.Append(" LANGUAGE ");
                    int languageTerm;
                    // A numeric language term is written bare as an LCID and anything else is
                    // quoted: "1033" gives LANGUAGE 1033 and "English" gives LANGUAGE 'English'.
                    b.Append(int.TryParse(column.LanguageTerm, out languageTerm) ? languageTerm.ToString() : "'" + column.LanguageTerm + "'");
                }
                else
                {
                    // A column without its own language falls back to the
                    // MSSQLServer/DefaultFullTextLanguage system setting. The setting is read
                    // through Connection once for each such column and appended unquoted. With no
                    // setting, the column gets no LANGUAGE clause.
                    object def = SystemSettingsController.Get(Connection, "MSSQLServer", "DefaultFullTextLanguage");
                    if (def != null)
                    {
                        b.Append(" LANGUAGE ");
                        b.Append(def);
                    }
                }
                first = false;
            }
            b.Append(")");
            b.Append(" key index ");
            // KeyIndex must name a unique, single-column, non-nullable index on the table, as SQL
            // Server requires for a full-text key.
            b.Append(m_index.KeyIndex);
            sql.AddString(b.ToString());
        }

        private static string ColumnsAsString(IEnumerable<IndexColumn> arrColumn)
        {
            var b = new StringBuilder();
            foreach (var c in arrColumn)
            {
                if (b.Length > 0)
                {
                    b.Append(", ");
                }
                b.Append(c.name);
                b.Append(' ');
                b.Append(c.bAscOrder ? "ASC" : "DESC");
            }
            return b.ToString();
        }
    }

    public class DropFullTextSearchIndex : CommandNonQuery
    {
        private string m_tableName;

        public DropFullTextSearchIndex(string tableName)
        {
            m_tableName = tableName;
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            // The table name is inserted as given.
            sql.AddString("drop fulltext index on " + m_tableName);
        }
    }

    /// <summary>
    /// LanguageTerm and TypeColumn are optional. When either is null or empty, its clause is left
    /// out; for the language, the system default setting is tried instead.
    /// </summary>
    public class FullTextSearchIndexColumn
    {
        public string ColumnName;
        public string LanguageTerm;
        public string TypeColumn;

        public FullTextSearchIndexColumn(string column)
        {
            ColumnName = column;
        }
    }

    public class FullTextSearchIndex
    {
        public string KeyIndex;
        public List<FullTextSearchIndexColumn> Columns;
        public ChangeTrackingValues ChangeTracking;
        public string StopList = string.Empty;

        /// <summary>
        /// Starts with an empty key index name, an empty column list and automatic change tracking.
        /// </summary>
        public FullTextSearchIndex()
        {
            ChangeTracking = ChangeTrackingValues.Auto;
            KeyIndex = "";
            Columns = new List<FullTextSearchIndexColumn>();
        }

        /// <summary>
        /// Keeps the passed list instance, so columns the caller adds to it later are also seen.
        /// </summary>
        public FullTextSearchIndex(string keyIndex, List<FullTextSearchIndexColumn> columns)
        {
            ChangeTracking = ChangeTrackingValues.Auto;
            KeyIndex = keyIndex;
            Columns = columns;
        }

        public enum ChangeTrackingValues
        {
            Auto,
            Manual,
            Off,
            OffNoPopulation,
        }
    }

    public class AlterFullTextSearchIndex : CommandNonQuery
    {
        private string m_tableName;
        private List<FullTextSearchIndexColumn> m_add;
        private List<string> m_remove;

        public AlterFullTextSearchIndex(string tableName, List<FullTextSearchIndexColumn> add, List<string> remove, IConnection connection) 
        {
            m_tableName = tableName;
            m_add = add;
            m_remove = remove;
            Connection = connection;
        }

        /// <summary>
        /// Appends an add(...) section for m_add and a drop(...) section for m_remove, each only
        /// when its list is non-null and non-empty. sPrefix opens a section for its first column
        /// and becomes a comma after it. Adding a and b and dropping c on t gives alter fulltext
        /// index on t add(a, b) drop(c); with both lists empty, only the prefix is written.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            String sPrefix;
            StringBuilder b = new StringBuilder();

            b.Append("alter fulltext index on ");
            b.Append(m_tableName);

            if (m_add != null && m_add.Count > 0)
            {
                sPrefix = " add(";
                foreach (var column in m_add)
                {
                    b.Append(sPrefix);
                    b.Append(column.ColumnName);
                    if (!string.IsNullOrEmpty(column.TypeColumn))
                    {
                        b.Append(" type column " + column.TypeColumn);
                    }
                    // Language handling matches CreateFullTextSearchIndex: numeric terms go in
                    // bare, others quoted, and missing ones come from the system setting.
                    if (!string.IsNullOrEmpty(column.LanguageTerm))
                    {
                        int languageTerm;
                        if (int.TryParse(column.LanguageTerm, out languageTerm))
                        {
                            b.Append(" language " + languageTerm.ToString());
                        }
                        else
                        {
                            b.Append(" language '" + column.LanguageTerm + "'");
                        }
                    }
                    else
                    {
                        object def = SystemSettingsController.Get(Connection, "MSSQLServer", "DefaultFullTextLanguage");
                        if (def != null)
                        {
                            b.Append(" LANGUAGE ");
                            b.Append(def);
                        }
                    }
                    sPrefix = ", ";
                }
                b.Append(")");
            }
            if (m_remove != null && m_remove.Count > 0)
            {
                sPrefix = " drop(";
                foreach (string sColumnName in m_remove)
                {
                    b.Append(sPrefix);
                    b.Append(sColumnName);
                    sPrefix = ", ";
                }
                b.Append(")");
            }

            sql.AddString(b.ToString());
        }
    }

    /// <summary>
    /// Describes a primary key, unique or default-value constraint for the AddConstraintBase
    /// commands; a default-value constraint uses defaultValueDefinition and only its first column.
    /// </summary>
    public class ColumnConstraint
    {
        public string name;
        public List<string> columns = new List<string>();
        public bool clustered;
        public string defaultValueDefinition;

        public override bool Equals(object obj)
        {
            // A null argument returns false through the typed overload; an object of any other
            // type makes the cast throw InvalidCastException.
            return Equals((ColumnConstraint) obj);
        }

        /// <summary>
        /// Names and default definitions compare case-insensitively, with two nulls counting as
        /// equal, and clustered must match. Columns compare as sets of case-sensitive names, so
        /// order and repeats do not matter: [a, b] equals [b, a], and [a, a] equals [a].
        /// </summary>
        public bool Equals(ColumnConstraint other)
        {
            if(other == null)
            {
                return false;
            }
            if(String.Compare(name, other.name, true) != 0)
            {
                return false;
            }
            if (String.Compare(defaultValueDefinition, other.defaultValueDefinition, true) != 0)
            {
                return false;
            }
            if(clustered != other.clustered)
            {
                return false;
            }
            if (columns.Any(c => !other.columns.Contains(c)))
            {
                return false;
            }
            if (other.columns.All(c => columns.Contains(c)))
            {
                return true;
            }
            return false;
        }
    }

    public class ForeignKeyConstraint
    {
        public string ConstraintName;
        public ReferenceAction OnDelete;
        public ReferenceAction OnUpdate;
        public List<string> Columns;
        public string ReferencedTable;
        public List<string> ReferencedColumns;

        /// <summary>
        /// CASCADE and NO_ACTION are aliases with the same values as Cascade and NoAction, so code
        /// that switches on this enum treats each pair identically.
        /// </summary>
        public enum ReferenceAction
        {
            NoAction,
            Cascade,
            SetNull,
            SetDefault,
            CASCADE = Cascade,
            NO_ACTION = NoAction,
        }

        /// <summary>
        /// In every constructor, both actions start as NoAction and both column lists start as
        /// lists, empty unless a column is given.
        /// </summary>
        public ForeignKeyConstraint()
        {
            OnDelete = ReferenceAction.NoAction;
            OnUpdate = ReferenceAction.NoAction;
            Columns = new List<string>();
            ReferencedColumns = new List<string>();
        }

        public ForeignKeyConstraint(string constraintName, string referencedTable)
        {
            ConstraintName = constraintName;
            OnDelete = ReferenceAction.NoAction;
            OnUpdate = ReferenceAction.NoAction;
            Columns = new List<string>();
            ReferencedTable = referencedTable;
            ReferencedColumns = new List<string>();
        }

        /// <summary>
        /// Single-column form: Columns and ReferencedColumns each get one entry, which pair up by
        /// position.
        /// </summary>
        public ForeignKeyConstraint(string constraintName, string column, string referencedTable, string referencedColumn)
        {
            ConstraintName = constraintName;
            OnDelete = ReferenceAction.NoAction;
            OnUpdate = ReferenceAction.NoAction;
            Columns = new List<string> { column };
            ReferencedTable = referencedTable;
            ReferencedColumns = new List<string> { referencedColumn };
        }
    }

    /// <summary>
    /// Shared state for the primary key, unique and default-value commands: the target table and
    /// the constraint description. The string constructor builds a new Table, and the other keeps
    /// the passed instance.
    /// </summary>
    public abstract class AddConstraintBase : CommandNonQuery
    {
        protected QuerySyntax.Table m_table;
        protected ColumnConstraint m_constraint;

        protected AddConstraintBase(string sTableName, ColumnConstraint constraint)
        {
            m_table = new QuerySyntax.Table(sTableName);
            m_constraint = constraint;
        }

        protected AddConstraintBase(QuerySyntax.Table table, ColumnConstraint constraint)
        {
            m_table = table;
            m_constraint = constraint;
        }

        /// <summary>
        /// Writes every column as ascending: [a, b] gives "a ASC, b ASC", and an empty list gives
        /// an empty string.
        /// </summary>
        public static string ColumnsAsString(IEnumerable<string> arrColumn)
        {
            var b = new StringBuilder();
            foreach (var c in arrColumn)
            {
                if (b.Length > 0)
                {
                    b.Append(", ");
                }
                b.Append(c);
                b.Append(" ASC");
            }
            return b.ToString();
        }
    }

    public class AddPrimaryKeyConstraint : AddConstraintBase
    {
        public AddPrimaryKeyConstraint(string sTableName, ColumnConstraint constraint)
            : base(sTableName, constraint)
        {
        }

        public AddPrimaryKeyConstraint(QuerySyntax.Table table, ColumnConstraint constraint)
            : base(table, constraint)
        {
        }

        /// <summary>
        /// Produces alter table &lt;table&gt; add constraint &lt;name&gt; primary key
        /// clustered|nonclustered (a ASC, ...), with the name and columns inserted as given.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString("alter table ");
            sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" add constraint ");
            sql.AddString(m_constraint.name);
            sql.AddString(" primary key ");
            sql.AddString(m_constraint.clustered ? "clustered" : "nonclustered");
            sql.AddString(" (");
            sql.AddString(ColumnsAsString(m_constraint.columns));
            sql.AddString(")");
        }
    }

    public class AddForeignKeyConstraint : CommandNonQuery
    {
        private string m_tableName;
        private ForeignKeyConstraint m_constraint;

        public AddForeignKeyConstraint(string tableName, ForeignKeyConstraint constraint)
        {
            m_tableName = tableName;
            m_constraint = constraint;
        }

        /// <summary>
        /// Produces alter table &lt;t&gt; add constraint &lt;name&gt; foreign key (&lt;cols&gt;)
        /// references &lt;table&gt;(&lt;cols&gt;) on delete &lt;action&gt; on update
        /// &lt;action&gt;. Columns pair with referenced columns by position, and the lengths of the
        /// two lists are not compared.
        /// </summary>
        public override void BuildSQL(SQLBuilder b)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("alter table ");
            sb.Append(m_tableName);
            sb.Append(" add constraint ");
            sb.Append(m_constraint.ConstraintName);
            sb.Append(" foreign key (");
            for (int i = 0, j = m_constraint.Columns.Count; i < j; ++i)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(m_constraint.Columns[i]);
            }
            sb.Append(") references ");
            sb.Append(m_constraint.ReferencedTable);
            sb.Append("(");
            for (int i = 0, j = m_constraint.ReferencedColumns.Count; i < j; ++i)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(m_constraint.ReferencedColumns[i]);
            }
            sb.Append(")");
            sb.Append(" on delete ");
            sb.Append(ReferenceAction(m_constraint.OnDelete));
            sb.Append(" on update ");
            sb.Append(ReferenceAction(m_constraint.OnUpdate));
            b.AddString(sb.ToString());
        }

        /// <summary>
        /// Only the four named actions map to SQL. The upper-case aliases share their values and
        /// hit the same cases, while any other numeric value throws.
        /// </summary>
        private string ReferenceAction(ForeignKeyConstraint.ReferenceAction a)
        {
            switch (a)
            {
                case ForeignKeyConstraint.ReferenceAction.NoAction:
                    return "no action";
                case ForeignKeyConstraint.ReferenceAction.Cascade:
                    return "cascade";
                case ForeignKeyConstraint.ReferenceAction.SetNull:
                    return "set null";
                case ForeignKeyConstraint.ReferenceAction.SetDefault:
                    return "set default";
                default:
                    throw new Exception("unknown foreign key constraint action: " + a);
            }
        }
    }

    public class AddUniqueConstraint : AddConstraintBase
    {
        public AddUniqueConstraint(string sTableName, ColumnConstraint constraint)
            : base(sTableName, constraint)
        {
        }

        public AddUniqueConstraint(QuerySyntax.Table table, ColumnConstraint constraint)
            : base(table, constraint)
        {
        }

        /// <summary>
        /// Same shape as the primary key command, with unique in place of primary key.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString("alter table ");
            sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" add constraint ");
            sql.AddString(m_constraint.name);
            sql.AddString(" unique ");
            sql.AddString(m_constraint.clustered ? "clustered" : "nonclustered");
            sql.AddString(" (");
            sql.AddString(ColumnsAsString(m_constraint.columns));
            sql.AddString(")");
        }
    }

    public class AddDefaultValueConstraint : AddConstraintBase
    {
        public AddDefaultValueConstraint(string sTableName, ColumnConstraint constraint)
            : base(sTableName, constraint)
        {
        }

        public AddDefaultValueConstraint(QuerySyntax.Table table, ColumnConstraint constraint)
            : base(table, constraint)
        {
        }

        /// <summary>
        /// Only the first listed column receives the default, and an empty column list throws
        /// ArgumentOutOfRangeException. defaultValueDefinition is written verbatim, so it must
        /// already be a valid SQL expression, quotes included, such as 0 or 'x'.
        /// </summary>
        public override void BuildSQL(SQLBuilder sql)
        {
            sql.AddString("alter table ");
            sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
            sql.AddString(" add constraint ");
            sql.AddString(m_constraint.name);
            sql.AddString(" default ");
            sql.AddString(m_constraint.defaultValueDefinition);
            sql.AddString(" for ");
            sql.AddString(m_constraint.columns[0]);
        }
    }

    public class DropConstraint : CommandNonQuery
    {
        private string m_sTableName;
        private string m_sConstraintName;
        public DropConstraint(string sTableName, string sConstraintName)
        {
            m_sTableName = sTableName;
            m_sConstraintName = sConstraintName;
        }
        public override void BuildSQL(SQLBuilder sql)
        {
            // Table and constraint names are inserted as given.
            sql.AddString("alter table " + m_sTableName + " drop constraint " + m_sConstraintName);
        }
    }

    public class CreateSchema : CommandNonQuery
    {
        private string m_schemaName;
        public CreateSchema(string schemaName)
        {
            m_schemaName = schemaName;
        }
        public override void BuildSQL(SQLBuilder b)
        {
            // The schema name is inserted unquoted.
            b.AddString("create schema " + m_schemaName);
        }
    }

    /// <summary>
    /// Describes one column's SQL type and shape; length, precision and scale are nullable because
    /// not every SQL type has them.
    /// </summary>
    public class SchemaColumnInfo
    {
        public string name;
        public string sqlType;
        public int? length;
        public byte? precision;
        public int? scale;
        public bool nullable;
        public string sqlCharacterSet;
        public bool IsInDatabase;
    }

    public class SchemaIndexColumn 
    {
        public string Name;
        public bool IsDescending;
        public bool IsIncluded;
        public int KeyOrdinal;
    }

    public class SchemaTriggerInfo
    {
        public string TableName { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }
    }

    public class SchemaIndexInfo
    {
        public string Name;
        public IndexType Type;
        public bool IsUnique;
        public string FilterExpression;
        public bool IsDisabled;
        public bool IsPrimaryKey;
        public List<SchemaIndexColumn> Columns = new List<SchemaIndexColumn>();

        /// <summary>
        /// Case-insensitive lookup by column name that returns null when no column matches. name
        /// itself must not be null, because Equals is called on it.
        /// </summary>
        public SchemaIndexColumn FindColumn(string name)
        {
            return Columns.FirstOrDefault(indexColumn => name.Equals(indexColumn.Name, StringComparison.OrdinalIgnoreCase));
        }

    }
}
