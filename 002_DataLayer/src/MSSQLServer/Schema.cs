/*
 * Keeps an in-memory model of one SQL Server database's tables and views, applies DDL changes to
 * it after checks modeled on SQL Server limits, and records each change in per-table logs. Tables
 * and views share one array kept sorted so lookups can binary-search by name. Public DDL methods
 * first resolve the stored table through ValidateTable or GetTableInternal, then validate, mutate
 * it in place, stamp ModificationDate where they do so, and call Log. Object ids come from one
 * counter seeded from the supplied objects. Each table also holds live and deleted row lists,
 * which the row methods filter with chains of where-expressions, so schema checks and data checks
 * run against the same snapshot.
 */
namespace MSSQLServer
{
    using SQLServer;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SaaS.Shared.Collections.Extensions;

    [System.Serializable]
    public sealed class Schema 
    {
        /// <summary>
        /// ValidateConstraint rejects a key-constraint column whose Length is at or above this
        /// value; for example Length 899 passes while 900 fails. A column with no Length is never
        /// rejected by this check.
        /// </summary>
        private const System.Int32 MaxColumnLengthForPrimaryKeyOrUniqueConstraint = 900;
        public static readonly string SystemSchemaName = "sys";
        public static readonly string DboSchemaName = "dbo";

        public readonly string DatabaseName;
        /// <summary>
        /// Used whenever a caller passes a null schema to a lookup, and as the schema given to new
        /// tables, constraints and triggers that don't name one.
        /// </summary>
        public readonly string DefaultSchemaName;
        /// <summary>
        /// Set once by the constructor. It is only followed by GetRootSchema and passed on by
        /// Clone; no lookup in this class falls through to it.
        /// </summary>
        private readonly Schema BaseSchema;

        /// <summary>
        /// Written by the constructor, Clone and CreateDefaultFullTextCatalog; no member of this
        /// class reads it for anything else.
        /// </summary>
        private string DefaultFulltextCatalogName;
		/// <summary>
		/// Used only to seed the id counter and to be copied by Clone; tables and constraints
		/// created later are not added to it.
		/// </summary>
		private DbObject[] Objects;
        /// <summary>
        /// All tables and views, kept sorted in the order Array.BinarySearch uses. Inserts go to
        /// the complement of a failed search and removals keep the order of the rest, so the array
        /// stays sorted; any new code that adds to it must do the same or lookups will miss
        /// entries.
        /// </summary>
        private Table[] Tables;
        /// <summary>
        /// Next operation id handed out by Log. It is one sequence across all tables, starting at
        /// 1, so entries in different logs can be ordered against each other.
        /// </summary>
        private Int32 LogId;
        /// <summary>
        /// Logs of dropped tables and views, in drop order. The array is always replaced by a new
        /// one, never written into.
        /// </summary>
        private TableDdlLog[] Dropped;
        /// <summary>
        /// One log per existing table or view, keyed through DbNameComparer. Log refiles an entry
        /// under the new name on rename and moves it into Dropped on drop.
        /// </summary>
        private Dictionary<DbName, TableDdlLog> Logs;
        /// <summary>
        /// Next id GetNextObjectId will return; it only grows.
        /// </summary>
        private Int32 _NextObjectId;

        /// <summary>
        /// Null arrays become empty. The id counter starts one past the largest supplied object id:
        /// ids 3 and 7 give 8, and no objects gives 1. The tables array is stored as given, so it
        /// must already be sorted for the binary searches to work. Logs start empty, so a new
        /// Schema has no change history even if built from another schema's data.
        /// </summary>
        public Schema(System.String databaseName, System.String defaultSchemaName, System.String defaultFulltextCatalogName, DbObject[] objects, Table[] tables, Schema baseSchema)
        {			
            this.DatabaseName = databaseName;
            this.DefaultSchemaName = defaultSchemaName;
            this.DefaultFulltextCatalogName = defaultFulltextCatalogName;
			this.Objects = objects ?? new DbObject[0];
			this.Tables = tables ?? new Table[0];
            this.BaseSchema = baseSchema;

            this.LogId = 1;
            this.Dropped = new TableDdlLog[0];
            this.Logs = new Dictionary<DbName, TableDdlLog>(new DbNameComparer());
			var nextId = 0;
			for (int i = 0; i < this.Objects.Length; i++)
				nextId = System.Math.Max(nextId, this.Objects[i].Id);
            this._NextObjectId = nextId + 1;
        }

        /// <summary>
        /// Each table is cloned through Table.Clone, while the object array is copied shallowly, so
        /// its elements are shared. Every log is cloned. Dropped is shared, but because Log always
        /// assigns a fresh array, later drops on either copy don't show up in the other. A null
        /// baseSchema keeps this schema's base.
        /// </summary>
        public Schema Clone(Schema baseSchema)
        {
            var r = new Schema(this.DatabaseName, this.DefaultSchemaName, this.DefaultFulltextCatalogName, (DbObject[])this.Objects.Clone(), this.Tables.Select(t => (Table)t.Clone()).ToArray(), baseSchema ?? this.BaseSchema);
            r.LogId = this.LogId;
            // The constructor recomputes the counter from Objects only, but ids handed out here
            // for tables, constraints and triggers never enter Objects. Taking the larger of the
            // two values keeps the clone from handing out an id this schema already used.
            r._NextObjectId = System.Math.Max(r._NextObjectId, this._NextObjectId);
            r.Dropped = this.Dropped;
            foreach (var item in this.Logs)
            {
                r.Logs.Add(item.Key, item.Value.Clone());
            }

            return r;
        }

        public Schema Clone()
        {
            return this.Clone(this.BaseSchema);
        }

        public Schema GetBaseSchema()
        {
            return this.BaseSchema;
        }

        /// <summary>
        /// Follows BaseSchema links until a schema has none; returns this schema when it has no
        /// base.
        /// </summary>
        public Schema GetRootSchema()
        {
            var schema = this;
            while (schema.GetBaseSchema() != null)
                schema = schema.GetBaseSchema();
            return schema;
        }

		/// <summary>
		/// Post-increment: returns the current value and then advances, so three calls on a counter
		/// at 8 return 8, 9 and 10.
		/// </summary>
		private Int32 GetNextObjectId()
		{
			return this._NextObjectId++;
		}

		/// <summary>
		/// Appends one entry to the log of the table a change belongs to, creating that log on
		/// first use with the table's type. Each entry gets the next operation id from the shared
		/// LogId sequence. Member changes (columns, constraints, indexes, triggers, fulltext) stay
		/// filed under the table's current name. A whole-table drop moves the log into Dropped, and
		/// a whole-table rename refiles it under the new name.
		/// </summary>
		private void Log(Table table, TableMember member, System.String name, DdlOperation op, System.String oldName = null)
		{
			// For a whole-table rename the log is still filed under the old name, so the key is
			// built from oldName and the table's schema. Every other change uses the table's own
			// name. Example: renaming Orders to Orders2 looks up the key Orders.
			var logName = ((member == TableMember.Member && op == DdlOperation.Rename) ? (new DbName(oldName, table.SchemaName, DbObject.ObjectType.Unknown)) : (new DbName(table)));
			TableDdlLog log;
			var operationId = (this.LogId++);
			if (!this.Logs.TryGetValue(logName, out log) || log == null)
				this.Logs.Add(logName, log = new TableDdlLog(logName.Name, logName.SchemaName, table.Type));
			log.AddLog(operationId, member, name, op, oldName);

			// Only whole-table drops and renames move the log; column, constraint, index, trigger
			// and fulltext operations leave it where it is.
			if (member == TableMember.Member)
			{
				if (op == DdlOperation.Drop)
				{
					this.Logs.Remove(logName);
					// Because the log leaves Logs, recreating a table with the same name later
					// starts a new log, while the old history stays in Dropped.
					this.Dropped = this.Dropped.Append(log).ToArray();
				}
				else if (op == DdlOperation.Rename)
				{
					this.Logs.Remove(logName);
					// Refiled under the table's new name, so later changes to the renamed table
					// join the same history. Continuing the example, the key Orders is removed and
					// Orders2 is added.
					this.Logs.Add(new DbName(table), log.Rename(table.Name));
				}
			}
		}

		/// <summary>
		/// Searches Tables as DbName elements using DbName's own ordering, not DbNameComparer, so
		/// Tables must be sorted by that ordering. A negative result means no match and gives null.
		/// The stored instance is returned, not a copy, so callers inside this class change the
		/// live schema through it.
		/// </summary>
		private Table GetTableInternal(DbName name)
		{
			var index = System.Array.BinarySearch<DbName>(this.Tables, name);
            if (index < 0)
                return null;
			return this.Tables[index];
		}

        private Table GetTableInternal(System.String tableName, System.String schema = null)
        {
			// The type is passed as Unknown because callers only know a name and schema. DropView
			// and TableExists rely on this same lookup to find either a table or a view.
			return GetTableInternal(new DbName(tableName, schema ?? this.DefaultSchemaName, DbObject.ObjectType.Unknown));
		}

        /// <summary>
        /// Throws ArgumentException for an empty name and SchemaDbException when nothing matches.
        /// It finds views as well as tables and returns the stored instance, which most mutators
        /// then change in place.
        /// </summary>
        private Table ValidateTable(System.String tableName, System.String schema)
        {
            if (System.String.IsNullOrEmpty(tableName))
                throw new System.ArgumentException("Table name can't be empty.");

            var table = GetTableInternal(tableName, schema);
            if (table == null)
                throw new SchemaDbException(System.String.Format("Table '{0}' does not exist.", SchemaUtility.GetScopedName(tableName, schema)));

            return table;
        }

        /// <summary>
        /// Checks a constraint against the table as it stands and throws on the first rule broken,
        /// leaving the table untouched. A constraint name must be free among both the table's
        /// constraints and its indexes. Returns the same table so callers can use it directly.
        /// </summary>
        private Table ValidateConstraint(Table table, System.String tableName, Constraint constraint, System.String schema)
        {
            if (constraint == null || System.String.IsNullOrEmpty(constraint.Name))
                throw new System.ArgumentException(System.String.Format("Trying to create constraint with no-name to table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            var index = SchemaUtility.IndexOf(table.Constraints, constraint.Name);
			if (index >= 0)
				throw new SchemaDbException(System.String.Format("Table '{0}' has a constraint with given name '{1}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));

			index = SchemaUtility.IndexOf(table.Indexes, constraint.Name);
			if (index >= 0)
				throw new SchemaDbException(System.String.Format("Table '{0}' has a index with given name '{1}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));

            // Key constraints need 1 to 16 columns, and each column must exist and pass the length
            // limit. The table may have at most one clustered index and one primary key, and no
            // column may be listed twice. For example, (Id, Name, Id) passes the existence checks
            // and then fails the duplicate check.
            if (constraint is KeyConstraint)
            {
                var keyConstraint = (KeyConstraint)constraint;

                if (keyConstraint.Columns.Length == 0)
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' on table '{0}' must have at least one column.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));
                if (keyConstraint.Columns.Length > 16)
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' on table '{0}' can include at most 16 columns.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));

                for (index = 0; index < keyConstraint.Columns.Length; index++)
                {
                    var columnIndex = SchemaUtility.IndexOf(table.Columns, keyConstraint.Columns[index]);

                    if (columnIndex < 0)
                        throw new SchemaDbException(System.String.Format("Constraint '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name, keyConstraint.Columns[index]));

                    if (table.Columns[columnIndex].Length.HasValue && table.Columns[columnIndex].Length >= MaxColumnLengthForPrimaryKeyOrUniqueConstraint)
                        throw new SchemaDbException(System.String.Format("Column '{2}' can't be part of a constraint. It is used in constraint '{1}' of table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name, keyConstraint.Columns[index]));
                }

                // This uses the same Table.ClusteredIndexExists test that CreateIndex applies.
                if (keyConstraint.IsClusteredIndex && table.ClusteredIndexExists())
                    throw new SchemaDbException(System.String.Format("Table '{0}' already has a clustered-index.", SchemaUtility.GetScopedName(tableName, schema)));

                if (keyConstraint.Type == DbObject.ObjectType.PrimaryKey && table.Constraints.Any(c => c.IsPrimaryKey))
                    throw new SchemaDbException(System.String.Format("Table '{0}' already has a primary key.", SchemaUtility.GetScopedName(tableName, schema)));

                var dups = SchemaUtility.GetDuplicateNames(keyConstraint.Columns);
                if (dups.Length != 0)
                    throw new SchemaDbException(System.String.Format("'{1}' appears more than once in constraint '{2}' of table '{0}' .", SchemaUtility.GetScopedName(tableName, schema), System.String.Join(", ", dups), constraint.Name));
            }
            else if (constraint is ForeignKeyConstraint)
            {
                var foreignConstraint = (ForeignKeyConstraint)constraint;

                if (foreignConstraint.Columns.Length == 0)
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' on table '{0}' must have at least one column.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));
                if (foreignConstraint.ReferencedColumns.Length != foreignConstraint.Columns.Length)
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' on table '{0}' must have equal number of referenced columns.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));

                for (index = 0; index < foreignConstraint.Columns.Length; index++)
                {
                    if (SchemaUtility.IndexOf(table.Columns, foreignConstraint.Columns[index]) < 0)
                        throw new SchemaDbException(System.String.Format("Constraint '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name, foreignConstraint.Columns[index]));
                }

                // A null referenced schema resolves to the default schema. GetTable returns a
                // clone, which is only read here.
                var refTable = GetTable(foreignConstraint.ReferencedTable, foreignConstraint.ReferencedTableSchema);
                if (refTable == null)
                    throw new SchemaDbException(System.String.Format("Table '{0}' does not exist.", SchemaUtility.GetScopedName(foreignConstraint.ReferencedTable, foreignConstraint.ReferencedTableSchema)));

                for (index = 0; index < foreignConstraint.ReferencedColumns.Length; index++)
                {
                    if (SchemaUtility.IndexOf(refTable.Columns, foreignConstraint.ReferencedColumns[index]) < 0)
                        throw new SchemaDbException(System.String.Format("Constraint '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(foreignConstraint.ReferencedTable, foreignConstraint.ReferencedTableSchema), constraint.Name, foreignConstraint.ReferencedColumns[index]));
                }

                var dups1 = SchemaUtility.GetDuplicateNames(foreignConstraint.Columns);
                if (dups1.Length != 0)
                    throw new SchemaDbException(System.String.Format("'{1}' appears more than once in foreign-key '{2}' of table '{0}' .", SchemaUtility.GetScopedName(tableName, schema), System.String.Join(", ", dups1), constraint.Name));
                var dups2 = SchemaUtility.GetDuplicateNames(foreignConstraint.ReferencedColumns);
                if (dups2.Length != 0)
                    throw new SchemaDbException(System.String.Format("'{1}' referenced more than once in foreign-key '{2}' of table '{0}' .", SchemaUtility.GetScopedName(tableName, schema), System.String.Join(", ", dups2), constraint.Name));
            }
            else if (constraint is DefaultConstraint)
            {
                var defaultConstraint = (DefaultConstraint)constraint;

                if (System.String.IsNullOrEmpty(defaultConstraint.Column) || System.String.IsNullOrEmpty(defaultConstraint.DefaultValueDefinition))
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' on table '{0}' must have column name and definition.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name));
                if (SchemaUtility.IndexOf(table.Columns, defaultConstraint.Column) < 0)
                    throw new SchemaDbException(System.String.Format("Constraint '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), constraint.Name, defaultConstraint.Column));
            }

            return table;
        }

        /// <summary>
        /// Resolves the table first, so a missing table fails before the constraint is looked at.
        /// </summary>
        private Table ValidateConstraint(System.String tableName, Constraint constraint, System.String schema)
        {
            var table = ValidateTable(tableName, schema);
            return this.ValidateConstraint (table, tableName, constraint, schema);
        }

        /// <summary>
        /// The object type must match isView, UserTable for tables and View for views, so
        /// CreateTable(table) rejects a view. The table needs at least one column and distinct
        /// column names. Indexes, triggers and a fulltext index can't come with the definition;
        /// they must be added later through their own methods.
        /// </summary>
        public void CreateTable(Table table, System.Boolean isView)
        {
            if (table == null)
                throw new System.ArgumentNullException();
            if (System.String.IsNullOrEmpty(table.Name))
                throw new System.ArgumentException("Name can't be empty.");

            if (GetTableInternal(table.Name, table.SchemaName) != null)
                throw new SchemaDbException(System.String.Format("'{0}' exists.", table.Name));
            if (table.Type != (isView ? DbObject.ObjectType.View : DbObject.ObjectType.UserTable))
                throw new SchemaDbException(System.String.Format("'{0}' has invalid object type.", table.Name));
            if (table.Columns.Length == 0)
                throw new SchemaDbException(System.String.Format("'{0}' must contain atleast one column.", table.Name));

            var dups = SchemaUtility.GetDuplicateNames(table.Columns);
            if (dups.Length != 0)
                throw new SchemaDbException(System.String.Format("'{1}' appears more than once in columns list of table '{0}'.", table.Name, System.String.Join(", ", dups)));

            if (!ArrayUtility.IsNullOrEmpty(table.Indexes))
                throw new SchemaDbException(System.String.Format("Can't create indexes as part of creation for '{0}'.", table.Name));
            if (!ArrayUtility.IsNullOrEmpty(table.Triggers))
                throw new SchemaDbException(System.String.Format("Can't create triggers as part of creation for '{0}'.", table.Name));
            if (table.FulltextSearchIndex != null)
                throw new SchemaDbException(System.String.Format("Can't create fulltext search index as part of creation for '{0}'.", table.Name));

            // This scratch table starts with no constraints, and each constraint is checked
            // against only the ones accepted before it. That way two primary keys in one
            // definition are caught, and key and foreign-key columns are checked against the new
            // columns. The scratch table is never stored.
            var validated = new Table(table.Name, 0, table.SchemaName, table.Type, 0, System.DateTime.UtcNow, new DateTime(0, DateTimeKind.Utc), table.Columns, new Constraint[0], new Index[0], null, null, new List<Row>(), table.IsInDatabase);
            foreach (var item in table.Constraints)
            {
                ValidateConstraint(validated, table.Name, item, table.SchemaName);
                validated.Constraints = validated.Constraints.Append(item).ToArray();
            }

            dups = SchemaUtility.GetDuplicateNames(table.Constraints);
            if (dups.Length != 0)
                throw new SchemaDbException(System.String.Format("'{1}' appears more than once in constraints list of table '{0}'.", table.Name, System.String.Join(", ", dups)));

            // The stored table is a new instance. It gets a fresh id, the default schema when none
            // was given, and the current time as creation date. Its modification date is the
            // zero-tick UTC value and its row list is empty. The column and constraint arrays are
            // copied, but the Column and Constraint objects inside are shared with the caller.
            // Unlike AddConstraint, constraints keep whatever ids they came with.
            table = new Table(
                table.Name,
                GetNextObjectId(),
                table.SchemaName ?? this.DefaultSchemaName,
                table.Type,
				0, 
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc),
                (Column[])table.Columns.Clone(),
                (Constraint[])table.Constraints.Clone(),
                new Index[0],
                null,
                null,
                new List<Row>(),
				table.IsInDatabase
				);
			// The existence check above guarantees the search fails, and its complement is the
			// insertion point. Example: with [A, C] stored, inserting B gets ~1, so the result is
			// [A, B, C].
			var i = ~System.Array.BinarySearch(this.Tables, table);
			this.Tables = this.Tables.Insert(i, table);
			// Logged once as a whole-table create; constraints defined with the table get no
			// entries of their own.
			Log(table, TableMember.Member, table.Name, DdlOperation.Create);
        }

        public void CreateTable(Table table)
        {
            CreateTable(table, false);
        }

        /// <summary>
        /// ValidateTable also finds views, so this drops a view of that name too. The stored
        /// instance is located with Array.IndexOf, and its rows, constraints and triggers go with
        /// it.
        /// </summary>
        public void DropTable(System.String tableName, System.String schema = null)
        {
            var t = ValidateTable(tableName, schema);

			this.Tables = this.Tables.Remove(Array.IndexOf(this.Tables, t));
			Log(t, TableMember.Member, t.Name, DdlOperation.Drop);
        }

        /// <summary>
        /// The new name is checked in the same schema argument before anything changes, so a clash
        /// leaves the schema untouched. Because the array order depends on the name, the table is
        /// removed and its renamed instance is inserted at its own sorted position. The rename
        /// entry carries oldName so Log can refile the history.
        /// </summary>
        public void RenameTable(System.String oldName, System.String newName, System.String schema = null)
        {
			var oldTable = ValidateTable(oldName, schema);
			var newTable = oldTable.Rename(newName);

			if (GetTableInternal(newName, schema) != null)
				throw new SchemaDbException(System.String.Format("Table/View '{1}' exists in the database. Can not rename '{0}' to '{1}'.", oldTable.FullName, newTable.FullName));

			this.Tables = this.Tables.Remove(Array.IndexOf(this.Tables, oldTable));
			this.Tables = this.Tables.Insert(~System.Array.BinarySearch(this.Tables, newTable), newTable);
			Log(newTable, TableMember.Member, newTable.Name, DdlOperation.Rename, oldName: oldName);
        }

        /// <summary>
        /// Builds a view that has the source table's columns and schema, then creates it through
        /// CreateTable with isView set. CreateTable checks that the view name is free, copies the
        /// column array, and gives the stored view its own id.
        /// </summary>
        public void CreateTableView(System.String tableName, System.String viewName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (System.String.IsNullOrEmpty(viewName))
                throw new System.ArgumentException("View name can't be empty.");

            CreateTable(new Table(
                viewName,
                GetNextObjectId(),
                table.SchemaName,
                DbObject.ObjectType.View,
				0, 
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc),
				table.Columns,
                null,
                null,
                null,
                null,
                new List<Row>(),
				table.IsInDatabase
				), isView: true);
        }

        public void CreateTableFromQuery(System.String tableName, System.String sqlText, System.String schema)
        {
            throw new System.NotImplementedException("CreateTableFromQuery is not yet implemented.");
        }

        /// <summary>
        /// Each binding resolves a source table or view and one of its columns. The view column
        /// copies the type, length, precision, scale, nullability and collation under its own name.
        /// All bindings are checked before anything is created. With null or no bindings there are
        /// no columns, so CreateTable rejects the view, and CreateTable also rejects repeated view
        /// column names. The zero id is replaced by CreateTable, and the view is marked as not in
        /// the database.
        /// </summary>
        public void CreateView(System.String viewName, ViewColumnBinding[] columns, System.String schema = null)
        {
            var cols = new List<Column>();
            if (columns != null)
            {
                foreach (var item in columns)
                {
                    var table = GetTableInternal(item.Table, item.TableSchema);
                    if (table == null)
                        throw new SchemaDbException(String.Format("Table/View '{0}' doesn't exist.", SchemaUtility.GetScopedName(item.Table, item.TableSchema)));
                    var columnIndex = SchemaUtility.IndexOf(table.Columns, item.TableColumn);
                    if (columnIndex < 0)
                        throw new SchemaDbException(String.Format("{0} '{1}' doesn't contain column '{2}'.", (table.IsView ? "View" : "Table"), SchemaUtility.GetScopedName(item.Table, item.TableSchema), item.TableColumn));

                    var column = table.Columns[columnIndex];
                    cols.Add(new Column(item.ViewColumn, column.DataType, column.Length, column.NumericPrecision, column.NumericScale, column.IsNullable, column.CollationName));
                }
            }

            CreateTable(new Table(
                viewName,
                0,
                schema,
                DbObject.ObjectType.View,
				0, 
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc),
				cols.ToArray(),
                null,
                null,
                null,
                null,
                new List<Row>(),
				false), isView: true);
        }

        /// <summary>
        /// Only views are dropped here; a table with the same name is reported as a missing view.
        /// </summary>
        public void DropView(System.String viewName, System.String schema = null)
        {
            if (System.String.IsNullOrEmpty(viewName))
                throw new System.ArgumentException("View name can't be empty.");

            var t = GetTableInternal(viewName, schema);
            if (t == null || !t.IsView)
                throw new SchemaDbException(System.String.Format("View '{0}' does not exist.", SchemaUtility.GetScopedName(viewName, schema)));

			this.Tables = this.Tables.Remove(Array.IndexOf(this.Tables, t));
			Log(t, TableMember.Member, t.Name, DdlOperation.Drop);
        }

        /// <summary>
        /// Appends the column at the end of the stored table. The only check is for a name already
        /// present, as decided by SchemaUtility.IndexOf. The entry is logged under the table's
        /// name.
        /// </summary>
        public void AddColumn(System.String tableName, Column column, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (column == null || System.String.IsNullOrEmpty(column.Name))
                throw new System.ArgumentException(System.String.Format("Trying to add column with no-name to table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));
            if (SchemaUtility.IndexOf(table.Columns, column.Name) >= 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' already has '{1}' column.", SchemaUtility.GetScopedName(tableName, schema), column.Name));

            table.Columns = table.Columns.Append(column).ToArray();
			table.ModificationDate = System.DateTime.UtcNow;
            Log(table, TableMember.Column, column.Name, DdlOperation.Create);
        }

        /// <summary>
        /// The new name is checked first, so renaming a column to its own name fails as a
        /// duplicate. The rename then spreads to the fulltext index columns, the index key and
        /// included columns, default constraints, and key and foreign-key column lists, mostly by
        /// writing into their arrays in place.
        /// </summary>
        public void RenameColumn(System.String tableName, System.String oldName, System.String newName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (System.String.IsNullOrEmpty(oldName) || System.String.IsNullOrEmpty(newName))
                throw new System.ArgumentException(System.String.Format("Trying to alter column with no-name in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            var index = SchemaUtility.IndexOf(table.Columns, newName);
            if (index >= 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' already has a column with name '{1}'.", SchemaUtility.GetScopedName(tableName, schema), newName));

            index = SchemaUtility.IndexOf(table.Columns, oldName);
            if (index < 0)
				throw new SchemaDbException(System.String.Format("Table '{0}' doesn't have '{1}' column.", SchemaUtility.GetScopedName(tableName, schema), oldName));

			var oldColumn = table.Columns[index];
            // Writes the renamed Column into the stored table's own array slot, so there is no
            // need to reassign table.Columns.
            table.Columns[index] = oldColumn.Rename(newName);
			table.ModificationDate = System.DateTime.UtcNow;

            if (table.FulltextSearchIndex != null)
            {
                index = SchemaUtility.IndexOf(table.FulltextSearchIndex.Columns, oldColumn.Name);
                if (index >= 0) table.FulltextSearchIndex.Columns[index] = table.FulltextSearchIndex.Columns[index].Rename(newName);
            }
            if (table.Indexes != null)
            {
                for (var i = 0; i < table.Indexes.Length; i++)
                {
                    var item = table.Indexes[i];
                    index = SchemaUtility.IndexOf(item.Columns, oldColumn.Name);
                    if (index >= 0) item.Columns[index] = item.Columns[index].Rename(newName);
                    index = SchemaUtility.IndexOf(item.IncludedColumns, oldColumn.Name);
                    if (index >= 0) item.IncludedColumns[index] = newName;
                }
            }
            if (table.Constraints != null)
            {
                for (var i = 0; i < table.Constraints.Length; i++)
                {
                    var item = table.Constraints[i];
                    var defConstraint = item as DefaultConstraint;
                    if (defConstraint != null && StringComparer.OrdinalIgnoreCase.Compare(defConstraint.Column, oldColumn.Name) == 0)
                        table.Constraints[i] = new DefaultConstraint(defConstraint, newName, defConstraint.DefaultValueDefinition, defConstraint.IsUserDefinedName);

                    var keyConstraint = item as KeyConstraint;
                    if (keyConstraint != null)
                    {
                        index = SchemaUtility.IndexOf(keyConstraint.Columns, oldColumn.Name);
                        if (index >= 0) keyConstraint.Columns[index] = newName;
                    }

                    var fkConstraint = item as ForeignKeyConstraint;
                    if (fkConstraint != null)
                    {
                        index = SchemaUtility.IndexOf(fkConstraint.Columns, oldColumn.Name);
                        if (index >= 0) fkConstraint.Columns[index] = newName;
                    }
                }
            }

            // oldName is passed, but Log uses it as a key only for whole-table renames, so this
            // entry stays filed under the table's name.
            Log(table, TableMember.Column, newName, DdlOperation.Rename, oldColumn.Name);
        }

        /// <summary>
        /// A type change is refused while SchemaUtility.IsColumnReferenced reports the column as
        /// referenced; otherwise any default constraints on the column are removed. With an
        /// unchanged type and both lengths known, shrinking is refused only when the column is
        /// referenced, and growing always passes. Example: length 50 to 20 fails while an index
        /// uses the column, but 50 to 100 passes. Any other change replaces the column without
        /// checks.
        /// </summary>
        public void AlterColumn(System.String tableName, Column column, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (column == null || System.String.IsNullOrEmpty(column.Name))
                throw new System.ArgumentException(System.String.Format("Trying to alter column with no-name in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            var index = SchemaUtility.IndexOf(table.Columns, column.Name);
			if (index < 0)
				throw new SchemaDbException(System.String.Format("Table '{0}' doesn't have '{1}' column.", SchemaUtility.GetScopedName(tableName, schema), column.Name));

			var oldColumn = table.Columns[index];
			if (column.DataType != oldColumn.DataType)
            {
                if (SchemaUtility.IsColumnReferenced(table, oldColumn.Name, keepTypeAligned: true))
                    throw new SchemaDbException(System.String.Format("Can't alter column '{1}' in table '{0}'. Please drop constraints and/or index(es) first.", SchemaUtility.GetScopedName(tableName, schema), column.Name));
                // Iterates from the end so Remove(i) never shifts an entry that has not been
                // visited yet.
                for (var i = table.Constraints.Length - 1; i >= 0; i-- )
                {
                    var defConstraint = table.Constraints[i] as DefaultConstraint;
                    if (defConstraint != null && StringComparer.OrdinalIgnoreCase.Compare(defConstraint.Column, column.Name) == 0)
                        table.Constraints = table.Constraints.Remove(i);
                }
			}
			else if (column.Length.HasValue && oldColumn.Length.HasValue)
            {
                if (column.Length < oldColumn.Length && SchemaUtility.IsColumnReferenced(table, oldColumn.Name, false))
                    throw new SchemaDbException(System.String.Format("Can't alter column '{1}' in table '{0}'. Please drop constraints and/or index(es) first.", SchemaUtility.GetScopedName(tableName, schema), column.Name));
            }

			// The caller's Column object becomes the stored one, and it is modified here to keep
			// the old column's IsInDatabase flag.
			column.IsInDatabase = oldColumn.IsInDatabase;
			table.Columns[index] = column;
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.Column, column.Name, DdlOperation.Alter);
        }

        /// <summary>
        /// The column must exist, must not be the table's last column, and must not be referenced.
        /// Its default constraints are removed first, and then the column itself.
        /// </summary>
        public void DropColumn(System.String tableName, System.String columnName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (System.String.IsNullOrEmpty(columnName))
                throw new System.ArgumentException(System.String.Format("Trying to drop column with no-name to table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            var index = SchemaUtility.IndexOf(table.Columns, columnName);
			if (index < 0)
				throw new SchemaDbException(System.String.Format("Table '{0}' doesn't have '{1}' column.", SchemaUtility.GetScopedName(tableName, schema), columnName));

			if (table.Columns.Length == 1)
				throw new SchemaDbException(System.String.Format("Table '{0}' contains single column. Use DROP TABLE instead.", SchemaUtility.GetScopedName(tableName, schema)));

			if (SchemaUtility.IsColumnReferenced(table, columnName, keepTypeAligned: true))
                throw new SchemaDbException(System.String.Format("Can't drop column '{1}' in table '{0}'. Please drop constraints and/or index(es) first.", SchemaUtility.GetScopedName(tableName, schema), columnName));

            if (table.Constraints != null)
            {
                for (var i = table.Constraints.Length - 1; i >= 0; i--)
                {
                    var defConstraint = table.Constraints[i] as DefaultConstraint;
                    if (defConstraint != null && StringComparer.OrdinalIgnoreCase.Compare(defConstraint.Column, columnName) == 0)
                        table.Constraints = table.Constraints.Remove(i);
                }
            }
            var removedColumn = table.Columns[index]; 
			table.Columns = table.Columns.Remove(index);
			table.ModificationDate = System.DateTime.UtcNow; 
			Log(table, TableMember.Column, removedColumn.Name, DdlOperation.Drop);
        }

        /// <summary>
        /// Throws rather than returning false when the table doesn't exist.
        /// </summary>
        public System.Boolean IsDatabaseTable(System.String tableName, System.String schema = null)
        {
            return this.ValidateTable(tableName, schema).IsInDatabase;
        }

		/// <summary>
		/// Checks a candidate row against each primary key and unique constraint in turn. For the
		/// first constraint whose key values match any live row, it returns the highest State among
		/// those rows. If no live row matches but a deleted row does, it returns -1 without looking
		/// at later constraints. It returns 0 when no constraint matches either list.
		/// </summary>
		public System.Int32 IsNewRowExist(System.String tableName, IDictionary<System.String, System.Object> data, System.String schema = null)
		{
			var table = this.ValidateTable(tableName, schema);

			foreach (var constraint in table.Constraints.Where(w => w.IsPrimaryKey || w.IsUniqueConstraint).Select(s => (KeyConstraint)s))
			{
				// Keys missing from data are compared as an empty string. With null data the
				// comparison set is empty, so every row matches and the highest live State is
				// returned whenever the table has rows.
				var compareData = data != null ? constraint.Columns.ToDictionary(column => column, column => (data.ContainsKey(column) ? data[column] : "")) : new Dictionary<String, Object>();
				var rows = new List<Row>();

				foreach (var a in table.Rows)
				{
					var containFlag = true;
					foreach (var setData in compareData)
					{
						// A row matches only if it has every key with an equal value. Example: key
						// (Id) and data {Id: 5} match live rows with Id 5; if their States are 1
						// and 3, the result is 3.
						if (!a.Data.Contains(setData)) containFlag = false;
					}

					if (containFlag) rows.Add(a);
				}

				if (rows.Any()) return rows.Max(m => m.State);

				var delRows = new List<Row>();
				foreach (var a in table.DeletedRows)
				{
					var containFlag = true;
					foreach (var setData in compareData)
					{
						if (!a.Data.Contains(setData)) containFlag = false;
					}

					if (containFlag) delRows.Add(a);
				}

				if (delRows.Any()) return -1;
			}

			return 0;
		}

		/// <summary>
		/// Returns the highest State among live rows matching the filters, -1 when only deleted
		/// rows match, and 0 when neither list matches. For a missing table, GetRows returns
		/// nothing and GetDeletedRows then throws through ValidateTable.
		/// </summary>
		public System.Int32 IsRowExist(System.String tableName, List<ValidatorRowWhereExpression> vwList, System.String schema = null)
		{
			var rows = GetRows(tableName, vwList, schema);
			if (!rows.Any())
			{
				var del_rows = GetDeletedRows(tableName, vwList, schema);
				if (!del_rows.Any()) return 0;
				return -1;
			}
			return rows.Max(m => m.State);
		}

		/// <summary>
		/// Evaluates the filters left to right. Each filter's ConjunctionOperator decides how the
		/// next filter combines with the result so far. An empty filter list returns every live
		/// row, and a missing table gives an empty list. The returned list is new, but its Row
		/// objects are the stored ones.
		/// </summary>
		public IList<Row> GetRows(System.String tableName, List<ValidatorRowWhereExpression> vwList, System.String schema = null)
		{
			var table = GetTableInternal(tableName, schema);
			var items = new List<Row>();

			if (table == null)
				return items;

			// lastTmpRows holds the rows the next filter runs against, and lastLogicalResult says
			// whether its matches are added to the result or replace it.
			var lastTmpRows = table.Rows;
			var lastLogicalResult = false;
			var result = table.Rows;
			for (var i = 0; i < vwList.Count(); i++)
			{
				var item = vwList[i];

				// After an Or the next filter's matches are added to result, and Except leaves out
				// rows already in it. Example: A And B Or C first narrows to A∧B, then adds C's
				// matches over all rows, giving (A∧B)∨C.
				if (lastLogicalResult)
				{
					result.AddRange(ApplyExpressionToList(lastTmpRows, item).Except(result).ToList());
				}
				else
				{
					result = ApplyExpressionToList(lastTmpRows, item);
				}

				// And, AndAlso and Lambda make the next filter narrow the current result. Or and
				// OrElse make it search all rows again and add to the result. Any other value
				// leaves both variables as they were.
				switch (item.ConjunctionOperator)
				{
					case "And":
					case "AndAlso":
					case "Lambda":
						{
							lastTmpRows = result;
							lastLogicalResult = false;
						}
						break;
					case "Or":
					case "OrElse":
						{
							lastTmpRows = table.Rows;
							lastLogicalResult = true;
						}
						break;
				}
			}
			items.AddRange(result);

			return items;
		}

		/// <summary>
		/// Returns the rows that have the LeftPart key and whose value passes the comparison, so a
		/// row without that column never matches, even for NotEqual or notin. Equal and NotEqual
		/// call RightPart.Equals, so the stored value's type must match: an int 5 doesn't equal a
		/// long 5. Operator names must match exactly, and an unknown operator matches nothing.
		/// </summary>
		private List<Row> ApplyExpressionToList(List<Row> item, ValidatorRowWhereExpression filter)
		{
			// A string RightPart becomes a one-element set, and a HashSet<string> is used as is.
			// Any other value leaves the set empty, so in and like then match nothing.
			HashSet<string> set = new HashSet<string>();
			if (filter.RightPart is HashSet<string>)
				set = filter.RightPart as HashSet<string>;
			else if (filter.RightPart is string)
				set.Add(filter.RightPart as string);

			switch (filter.ComparisonOperator)
			{
				case "Equal":
					return item.FindAll(s => s.Data.TryGetValue(filter.LeftPart, out Object value) && (filter.RightPart == null ? value == null : filter.RightPart.Equals(value)));
				case "NotEqual":
					return item.FindAll(s => s.Data.TryGetValue(filter.LeftPart, out Object value) && (filter.RightPart == null ? value != null : !filter.RightPart.Equals(value)));
				case "in":
					return item.FindAll(s => s.Data.TryGetValue(filter.LeftPart, out Object value) && (set == null ? value == null : set.Contains(value)));
				case "notin":
					return item.FindAll(s => s.Data.TryGetValue(filter.LeftPart, out Object value) && (set == null ? value != null : !set.Contains(value)));
				case "like":
					// Matches when any filter string contains the row value's text. For example,
					// filter "abcdef" matches a row value "cd" but not "xy".
					return item.FindAll(s => s.Data.TryGetValue(filter.LeftPart, out Object value) && value != null && (set != null ? set.Any(a => a.Contains(value.ToString())) : ((string)filter.RightPart).StartsWith(value.ToString())));
				default: return new List<Row>();
			}
		}

		/// <summary>
		/// Appends the row without any key or constraint checks and always returns 1.
		/// </summary>
		public System.Int32 AddRow(System.String tableName, IDictionary<System.String, System.Object> data, System.Int32 state, System.String schema = null)
		{
			var table = ValidateTable(tableName, schema);

			table.Rows.Add(new Row(data, state));
			table.ModificationDate = System.DateTime.UtcNow;

			return 1;
		}

		/// <summary>
		/// Appends directly to the deleted list; the live list is not touched.
		/// </summary>
		public void AddDeleteRow(System.String tableName, IDictionary<System.String, System.Object> data, System.Int32 state, System.String schema = null)
		{
			var table = ValidateTable(tableName, schema);

			table.DeletedRows.Add(new Row(data, state));
			table.ModificationDate = System.DateTime.UtcNow;
		}

		/// <summary>
		/// Same filter evaluation as GetRows but over the deleted rows. A missing table throws here
		/// through ValidateTable instead of giving an empty list.
		/// </summary>
		public IList<Row> GetDeletedRows(System.String tableName, List<ValidatorRowWhereExpression> vwList, System.String schema = null)
		{
			var table = this.ValidateTable(tableName, schema);
			var items = new List<Row>();

			if (table == null)
				return items;

			var lastTmpRows = table.DeletedRows;
			var lastLogicalResult = false;
			var result = table.DeletedRows;
			for (var i = 0; i < vwList.Count(); i++)
			{
				var item = vwList[i];

				if (lastLogicalResult)
				{
					result.AddRange(ApplyExpressionToList(lastTmpRows, item));
				}
				else
				{
					result = ApplyExpressionToList(lastTmpRows, item);
				}

				switch (item.ConjunctionOperator)
				{
					case "And":
					case "AndAlso":
					case "Lambda":
						{
							lastTmpRows = result;
							lastLogicalResult = false;
						}
						break;
					case "Or":
					case "OrElse":
						{
							lastTmpRows = table.DeletedRows;
							lastLogicalResult = true;
						}
						break;
				}
			}
			items.AddRange(result);
			return items;
		}

		/// <summary>
		/// GetRows returns the stored Row objects, so these writes land in the table. Each key in
		/// data overwrites or adds that field on every matched row. Returns the number of rows
		/// matched, and ModificationDate is updated even when none match.
		/// </summary>
		public System.Int32 UpdateRow(System.String tableName, IDictionary<System.String, System.Object> data, List<ValidatorRowWhereExpression> vwList, System.String schema = null)
		{
			var table = ValidateTable(tableName, schema);
			var updateRow = this.GetRows(tableName, vwList, schema);

			for (int i = 0; i < updateRow.Count(); i++)
			{
				Row row = updateRow[i];
				data.ForEach(item =>
				{
					row.Data[item.Key] = item.Value;
				});
			}
			table.ModificationDate = System.DateTime.UtcNow;

			return updateRow.Count;
		}

		/// <summary>
		/// The matches are copied to an array before either list changes. They are then appended to
		/// the deleted list and removed from the live list, keeping their State. Returns how many
		/// rows moved.
		/// </summary>
		public System.Int32 DeleteRow(System.String tableName, List<ValidatorRowWhereExpression> vwList, System.String schema = null)
		{
			var table = ValidateTable(tableName, schema);
			var deleteRow = this.GetRows(tableName, vwList, schema).ToArray();

			table.DeletedRows.AddRange(deleteRow);
			for (int i = 0; i < deleteRow.Count(); i++)
			{
				var dr = deleteRow[i];
				table.Rows.Remove(dr);
			}
			table.ModificationDate = System.DateTime.UtcNow;

			return deleteRow.Count();
		}

		/// <summary>
		/// Dispatches by runtime type, testing KeyConstraint first. A null constraint matches no
		/// type pattern and falls to the default branch, which throws ArgumentException.
		/// </summary>
		public void AddConstraint(System.String tableName, Constraint constraint, System.String schema = null)
		{
			switch (constraint)
			{
				case KeyConstraint key: AddConstraint(tableName, key, schema); break;
				case DefaultConstraint def: AddConstraint(tableName, def, schema); break;
				case ForeignKeyConstraint fk: AddConstraint(tableName, fk, schema); break;
				default: throw new ArgumentException("Unsupported constraint type", nameof(constraint));
			}
		}

		/// <summary>
		/// Stores a new KeyConstraint rather than the caller's object. It gets a fresh id, the
		/// table's id as parent, the default schema when none is set, the current time as creation
		/// date and a zero-tick modification date. The log entry is filed as PrimaryKey or
		/// UniqueKey to match the constraint.
		/// </summary>
		public void AddConstraint(System.String tableName, KeyConstraint constraint, System.String schema = null)
        {
            var table = ValidateConstraint(tableName, constraint, schema);

            var cons = new KeyConstraint(
                constraint.Name,
                GetNextObjectId(),
                constraint.SchemaName ?? this.DefaultSchemaName,
                constraint.Type,
				table.Id,
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc), 
				constraint.Columns,
				constraint.IsClusteredIndex);

			table.Constraints = table.Constraints.Append(cons).ToArray();
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, constraint.IsPrimaryKey ? TableMember.PrimaryKey : TableMember.UniqueKey, constraint.Name, DdlOperation.Create);
		}

        /// <summary>
        /// Same construction as the key overload; the stored constraint is always marked as having
        /// a user-defined name.
        /// </summary>
        public void AddConstraint(System.String tableName, DefaultConstraint constraint, System.String schema = null)
        {
            var table = ValidateConstraint(tableName, constraint, schema);

            var cons = new DefaultConstraint(
                constraint.Name,
                GetNextObjectId(),
                constraint.SchemaName ?? this.DefaultSchemaName,
                constraint.Type,
				table.Id,
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc), 
				constraint.Column,
                constraint.DefaultValueDefinition,
                isUserDefinedName: true);

			table.Constraints = table.Constraints.Append(cons).ToArray();
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.DefaultConstraint, constraint.Name, DdlOperation.Create);
		}

        /// <summary>
        /// The referenced schema also defaults to this schema's default, and the stored constraint
        /// is always marked not for replication.
        /// </summary>
        public void AddConstraint(System.String tableName, ForeignKeyConstraint constraint, System.String schema = null)
        {
            var table = ValidateConstraint(tableName, constraint, schema);

            var cons = new ForeignKeyConstraint(
                constraint.Name,
                this.GetNextObjectId(),
                constraint.SchemaName ?? this.DefaultSchemaName,
                constraint.Type,
				table.Id,
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc), 
				constraint.Columns,
                constraint.ReferencedTable,
                constraint.ReferencedTableSchema ?? this.DefaultSchemaName,
                constraint.ReferencedColumns,
                constraint.OnUpdate,
                constraint.OnDelete,
                constraint.IsDisabled,
                isNotForReplication: true
				);

			table.Constraints = table.Constraints.Append(cons).ToArray();
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.ForeignKey, constraint.Name, DdlOperation.Create);
		}

        /// <summary>
        /// A constraint whose name matches the fulltext index's key index can't be dropped;
        /// CreateFullTextSearchIndex accepts a constraint as that key. The log member follows the
        /// dropped constraint's kind and stays PrimaryKey when none of the kind flags is set.
        /// </summary>
        public void DropConstraint(System.String tableName, System.String constraintName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (System.String.IsNullOrEmpty(constraintName))
                throw new System.ArgumentException(System.String.Format("Trying to drop constraint with no-name to table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            var index = SchemaUtility.IndexOf(table.Constraints, constraintName);
            if (index < 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' doesn't have a constraint with given name '{1}'.", SchemaUtility.GetScopedName(tableName, schema), constraintName));

            if (table.FulltextSearchIndex != null && StringComparer.OrdinalIgnoreCase.Compare(table.FulltextSearchIndex.KeyIndexName, constraintName) == 0)
                throw new SchemaDbException(System.String.Format("Can't drop constraint '{1}' on Table '{0}'. Fulltext index depends on this column. Drop fulltext index before you drop this index..", SchemaUtility.GetScopedName(tableName, schema), constraintName));

			var oldConstraint = table.Constraints[index];
			table.Constraints = table.Constraints.Remove(index);
			table.ModificationDate = System.DateTime.UtcNow;

			var logMember = TableMember.PrimaryKey;
			if (oldConstraint.IsPrimaryKey) logMember = TableMember.PrimaryKey;
			else if (oldConstraint.IsUniqueConstraint) logMember = TableMember.UniqueKey;
			else if (oldConstraint.IsDefaultConstraint) logMember = TableMember.DefaultConstraint;
			else if (oldConstraint.IsForeignKey) logMember = TableMember.ForeignKey;
			Log(table, logMember, oldConstraint.Name, DdlOperation.Drop);
		}

        /// <summary>
        /// The table is always looked up in the default schema, since no schema parameter is taken.
        /// Trigger names need only be unique within the table. ReferencedObjectNames and
        /// TriggerType are set on the new trigger through its initializer.
        /// </summary>
        public void CreateTrigger(System.String tableName, System.String triggerName, System.String[] referencedNames, System.String definition, DmlOperation type, System.Boolean isInsteadOfTrigger)
        {
            var table = ValidateTable(tableName, null);

			if (SchemaUtility.IndexOf(table.Triggers, triggerName) >= 0)
				throw new SchemaDbException(System.String.Format("A trigger with name '{1}' already exist in table '{0}'.", tableName, triggerName));

			var trigger = new Trigger(
                triggerName,
                this.GetNextObjectId(), 
                table.SchemaName, 
                DbObject.ObjectType.SqlTrigger,
				table.Id,
				System.DateTime.UtcNow, 
				new DateTime(0, DateTimeKind.Utc),
				definition,
                false,
                isInsteadOfTrigger) { ReferencedObjectNames = referencedNames, TriggerType = type };

			table.Triggers = table.Triggers.Append(trigger).ToArray();
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.Trigger, trigger.Name, DdlOperation.Create);
		}

        /// <summary>
        /// The trigger must exist; removing it updates ModificationDate and adds a Trigger drop
        /// entry to the log.
        /// </summary>
        public void DropTrigger(System.String tableName, System.String triggerName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            var index = SchemaUtility.IndexOf(table.Triggers, triggerName);
            if (index < 0)
                throw new SchemaDbException(System.String.Format("Trigger '{1}' does not exist in table '{0}'.", tableName, triggerName));

			table.Triggers = table.Triggers.Remove(index);
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.Trigger, triggerName, DdlOperation.Drop);
		}

        /// <summary>
        /// Needs 1 to 16 key columns, all existing and none also listed as included. Included
        /// columns must exist, and neither list may repeat a name. The table may have only one
        /// clustered index, and the index name must be unused among its indexes. A null include
        /// list counts as empty. Example: key (A, B) with include (B) fails.
        /// </summary>
        public void CreateIndex(System.String tableName, System.String indexName, System.Boolean isUnique, KeyColumn[] columns, System.Boolean isClustered = false, System.String[] includeColumns = null, System.String condition = null, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (System.String.IsNullOrEmpty(indexName))
                throw new System.ArgumentException("Index name can't be empty.");
            if (columns == null || columns.Length == 0)
                throw new SchemaDbException(System.String.Format("No columns defined for index '{1}' on table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), indexName));
            if (columns.Length > 16)
                throw new SchemaDbException(System.String.Format("Index '{1}' on table '{0}' can include at most 16 columns.", SchemaUtility.GetScopedName(tableName, schema), indexName));
            if (includeColumns == null)
                includeColumns = new string[]{};

            var index = 0;
            for (; index < columns.Length; index++)
            {
                if (SchemaUtility.IndexOf(table.Columns, columns[index].Name) < 0)
					throw new SchemaDbException(System.String.Format("Index '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), indexName, columns[index].Name));
                if (SchemaUtility.IndexOf(includeColumns, columns[index].Name) >= 0)
                    throw new SchemaDbException(System.String.Format("Column '{2}' in index '{1}' of table '{0}' is part of included columns as well.", SchemaUtility.GetScopedName(tableName, schema), indexName, columns[index].Name));
            }
            var dups = SchemaUtility.GetDuplicateNames(columns);
            if (dups.Length != 0)
                throw new SchemaDbException(System.String.Format("Columns '{2}' in index '{1}' of table '{0}' appears more than once.", SchemaUtility.GetScopedName(tableName, schema), indexName, System.String.Join(", ", dups)));
            for (index = 0; index < includeColumns.Length; index++)
            {
                if (SchemaUtility.IndexOf(table.Columns, includeColumns[index]) < 0)
                    throw new SchemaDbException(System.String.Format("Index '{1}' refers missing columns '{2}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), indexName, includeColumns[index]));
            }
            dups = SchemaUtility.GetDuplicateNames(includeColumns);
            if (dups.Length != 0)
                throw new SchemaDbException(System.String.Format("Included columns '{2}' in index '{1}' of table '{0}' appears more than once.", SchemaUtility.GetScopedName(tableName, schema), indexName, System.String.Join(", ", dups)));

            if (isClustered && table.ClusteredIndexExists())
                throw new SchemaDbException(System.String.Format("Table '{0}' already has a clustered-index.", SchemaUtility.GetScopedName(tableName, schema)));

            index = SchemaUtility.IndexOf(table.Indexes, indexName);
            if (index >= 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' already has an index named '{1}'.", SchemaUtility.GetScopedName(tableName, schema), indexName));

            // The new index gets -1 as its id rather than an id from the object counter.
            var idx = new Index(
                table.Id,
                -1,
                indexName,
                isClustered ? Index.IndexType.Clustered : Index.IndexType.NonClustered,
                isUnique,
                condition,
                false,
                columns,
                includeColumns);
            table.Indexes = table.Indexes.Append(idx).ToArray();			
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.Index, idx.Name, DdlOperation.Create);
        }

        /// <summary>
        /// An index serving as the fulltext index's key can't be dropped until the fulltext index
        /// is gone.
        /// </summary>
        public void DropIndex(System.String tableName, System.String indexName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            var index = SchemaUtility.IndexOf(table.Indexes, indexName);
            if (index < 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' does not contain index named '{1}'.", SchemaUtility.GetScopedName(tableName, schema), indexName));

            if (table.FulltextSearchIndex != null && StringComparer.OrdinalIgnoreCase.Compare(indexName, table.FulltextSearchIndex.KeyIndexName) == 0)
                throw new SchemaDbException(System.String.Format("Can't drop index '{1}' on Table '{0}'. Fulltext index depends on this index. Drop fulltext index before you drop this index..", SchemaUtility.GetScopedName(tableName, schema), indexName));

			var oldIndex = table.Indexes[index];
			table.Indexes = table.Indexes.Remove(index);
			table.ModificationDate = System.DateTime.UtcNow;
			Log(table, TableMember.Index, oldIndex.Name, DdlOperation.Drop);
		}

        /// <summary>
        /// A table can have one fulltext index. Its key must be an existing unique index or,
        /// failing that, any constraint with that name. Every column, and every type column that is
        /// named, must exist. The caller's object is stored as is, and the log entry uses
        /// KeyIndexName as the member name.
        /// </summary>
        public void CreateFullTextSearchIndex(System.String tableName, FulltextSearchIndex index, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (index == null)
                throw new System.ArgumentException("fulltext-index.");
            if (index.Columns == null || index.Columns.Length == 0)
                throw new SchemaDbException(System.String.Format("Fulltext search index should have at least one column defined for table '{0}'.", SchemaUtility.GetScopedName(tableName, schema)));

            if (table.FulltextSearchIndex != null)
                throw new SchemaDbException (System.String.Format ("Table '{0}' already has a fulltext search index.", SchemaUtility.GetScopedName(tableName, schema)));

            var i = SchemaUtility.IndexOf(table.Indexes, index.KeyIndexName);
            if (i >= 0)
            {
                if (!table.Indexes[i].IsUnique)
                    throw new SchemaDbException(System.String.Format("Key index '{1}' used for fulltext search on table '{0}' is not a unique.", SchemaUtility.GetScopedName(tableName, schema), index.KeyIndexName));
            }
            else if ((i = SchemaUtility.IndexOf(table.Constraints, index.KeyIndexName)) < 0)
                throw new SchemaDbException(System.String.Format("Table '{0}' does not contain index/constraint named '{1}'.", SchemaUtility.GetScopedName(tableName, schema), index.KeyIndexName));

            for (i = 0; i < index.Columns.Length; i++)
            {
                if (SchemaUtility.IndexOf(table.Columns, index.Columns[i].Name) < 0)
                    throw new SchemaDbException(System.String.Format("Fulltext index refers missing columns '{1}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), index.Columns[i].Name));
                if (!System.String.IsNullOrEmpty(index.Columns[i].TypeColumnName) && SchemaUtility.IndexOf(table.Columns, index.Columns[i].TypeColumnName) < 0)
                    throw new SchemaDbException(System.String.Format("Fulltext index refers missing columns '{1}' in table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), index.Columns[i].TypeColumnName));
            }

			table.FulltextSearchIndex = index;
            table.ModificationDate = System.DateTime.UtcNow;
            Log(table, TableMember.FulltextIndex, index.KeyIndexName, DdlOperation.Create);
        }

        public void DropFullTextSearchIndex(System.String tableName, System.String schema = null)
        {
            var table = ValidateTable(tableName, schema);

            if (table.FulltextSearchIndex == null)
                throw new SchemaDbException(System.String.Format("Table '{0}' does not contain a fulltext index.", SchemaUtility.GetScopedName(tableName, schema)));

			var oldIndex = table.FulltextSearchIndex;
            table.FulltextSearchIndex = null;
            table.ModificationDate = System.DateTime.UtcNow;
            Log(table, TableMember.FulltextIndex, oldIndex.KeyIndexName, DdlOperation.Drop);
        }

        /// <summary>
        /// Keeps the existing columns not named in remove and then appends the added ones; an added
        /// name already present throws. Example: [Title, Body] with remove [Body] and add [Summary]
        /// gives [Title, Summary]. The rebuilt index keeps every other setting and is checked
        /// against the table's columns before the old one is dropped, so a failed check leaves the
        /// existing index. The swap adds both a drop and a create entry to the log.
        /// </summary>
        public void AlterFullTextSearchIndex(System.String tableName, FulltextIndexColumn[] add, System.String[] remove, System.String schema = null)
        {
            var index = ValidateTable(tableName, schema).FulltextSearchIndex;
            if (index == null)
                throw new SchemaDbException(System.String.Format("Table '{0}' does not contain a fulltext index.", SchemaUtility.GetScopedName(tableName, schema)));

            var columns = new List<FulltextIndexColumn>();
            foreach (var item in index.Columns)
            {
                if (SchemaUtility.IndexOf(remove, item.Name) < 0)
                    columns.Add(item);
            }
            if (add != null)
            {
                foreach (var item in add)
                {
                    if (SchemaUtility.IndexOf(columns, item.Name) < 0)
                        columns.Add(item);
                    else
                        throw new SchemaDbException(System.String.Format("Column '{1}' appears more than once in fulltext index of table '{0}'.", SchemaUtility.GetScopedName(tableName, schema), item.Name));
                }
            }

			var newFulltextIndex = new FulltextSearchIndex(
				index.ObjectId,
				index.ObjectName,
				index.IndexId,
				index.KeyIndexName,
				columns.ToArray(),
				index.StopList,
				index.CatalogName,
				index.ChangeTrackingState,
				index.CrawlType,
				true);

            var tableColumns = ValidateTable(tableName, schema).Columns;
            if (columns.Count == 0 || columns.Any(c => SchemaUtility.IndexOf(tableColumns, c.Name) < 0 || (!System.String.IsNullOrEmpty(c.TypeColumnName) && SchemaUtility.IndexOf(tableColumns, c.TypeColumnName) < 0)))
                throw new SchemaDbException(System.String.Format("Fulltext index of table '{0}' has no columns or refers missing columns.", SchemaUtility.GetScopedName(tableName, schema)));

            DropFullTextSearchIndex(tableName, schema);
            CreateFullTextSearchIndex(tableName, newFulltextIndex, schema);
		}

        public void CreateDefaultFullTextCatalog(System.String catalogName)
        {
            if (System.String.IsNullOrEmpty(catalogName))
                throw new System.ArgumentException("Default fulltext catalog name can't be empty.");
            // Only replaces the stored name; nothing else here reads it.
            this.DefaultFulltextCatalogName = catalogName;
        }

        /// <summary>
        /// Returns clones of every table and view in all schemas, in sorted order, so changes to
        /// the results don't reach the schema.
        /// </summary>
        public Table[] GetTables()
        {
            var tables = new Table[this.Tables.Length];
            for (var i = 0; i < this.Tables.Length; i++)
                tables[i] = (Table)this.Tables[i].Clone();
            return tables;
        }

        /// <summary>
        /// An empty schema means the default schema. Schema names are compared ordinally, ignoring
        /// case, and views are included. The results are clones.
        /// </summary>
        public Table[] GetAllTables(System.String schema = null)
        {
            if (System.String.IsNullOrEmpty(schema))
                schema = this.DefaultSchemaName;

            var tables = new List<Table>();
            foreach (var item in this.Tables)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(item.SchemaName, schema) == 0)
                    tables.Add((Table)item.Clone());
            }

            return tables.ToArray();
        }

        public System.String[] GetTableNames(System.String schema = null)
        {
			if (System.String.IsNullOrEmpty(schema))
				schema = this.DefaultSchemaName;

			var names = new List<System.String>();
            foreach (var item in this.Tables)
            {
				if (StringComparer.OrdinalIgnoreCase.Compare(item.SchemaName, schema) == 0)
					names.Add(item.Name);
            }

            return names.ToArray();
        }

        /// <summary>
        /// Returns a clone, or null when no table or view has that name.
        /// </summary>
        public Table GetTable(System.String tableName, System.String schema = null)
        {
			var table = GetTableInternal(tableName, schema);
			if (table == null)
				return null;

			return (Table)table.Clone();
        }

        /// <summary>
        /// Returns null, not an empty array, when the table is missing.
        /// </summary>
        public System.String[] GetColumnNames(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            if (table != null)
                return table.Columns.Select(r => r.Name).ToArray();
            return null;
        }

        public FulltextSearchIndex GetTableFullTextIndex(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            if (table == null)
                return null;
            
			if (table.FulltextSearchIndex != null)
                return table.FulltextSearchIndex.Clone();
            
			return null;
        }

        /// <summary>
        /// Returns a clone of the first primary key found, or null when the table or its key is
        /// missing.
        /// </summary>
        public KeyConstraint GetTablePrimaryKeyConstraint(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            if (table == null)
                return null;

            foreach (var item in table.Constraints)
            {
                if (item.IsPrimaryKey)
                    return (KeyConstraint)item.Clone();
            }
            return null;
        }

        /// <summary>
        /// Returns null for a missing table and an empty array when it has no primary or unique
        /// keys; the results are clones.
        /// </summary>
        public KeyConstraint[] GetTablePrimaryKeyUniqueConstraint(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            if (table == null)
                return null;

			IList<KeyConstraint> col = new List<KeyConstraint>();

			foreach (var item in table.Constraints)
            {
                if (item.IsPrimaryKey || item.IsUniqueConstraint)
					col.Add((KeyConstraint)item.Clone());
            }
            return col.ToArray();
        }

        /// <summary>
        /// Views count as existing only when isViewIncluded is true.
        /// </summary>
        public System.Boolean TableExists(System.String tableName, System.Boolean isViewIncluded = false, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            if (table == null)
                return false;
            return isViewIncluded || table.IsTable;
        }

        /// <summary>
        /// Counts both tables and views.
        /// </summary>
        public System.Boolean TableExists(System.String tableOrViewName, System.String schema = null)
        {
            return this.TableExists(tableOrViewName, true, schema);
        }

        /// <summary>
        /// A table with that name gives false.
        /// </summary>
        public System.Boolean ViewExists(System.String viewName, System.String schema = null)
        {
            var table = GetTableInternal(viewName, schema);
            if (table == null)
                return false;
            return table.IsView;
        }

        public System.Boolean ConstraintExists(System.String tableName, System.String constraintName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && SchemaUtility.IndexOf (table.Constraints, constraintName) >= 0;
        }

        public System.Boolean ColumnExists(System.String tableName, System.String columnName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && SchemaUtility.IndexOf (table.Columns, columnName) >= 0;
        }

        public System.Boolean IndexExists(System.String tableName, System.String indexName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && SchemaUtility.IndexOf (table.Indexes, indexName) >= 0;
        }

        public System.Boolean ClusteredIndexExists(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && table.ClusteredIndexExists ();
        }

        public System.Boolean FullTextIndexExists(System.String tableName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && table.FulltextSearchIndex != null;
        }

        public System.Boolean TriggerExists(System.String tableName, System.String triggerName, System.String schema = null)
        {
            var table = GetTableInternal(tableName, schema);
            return table != null && SchemaUtility.IndexOf (table.Triggers, triggerName) >= 0;
        }
    }
}
