/*
 * Reads the catalog of a SQL Server database through a DbConnection and builds an in-memory model
 * of it: the database name, default schema and default fulltext catalog, the rows of sys.objects,
 * and the tables and views with their columns, constraints, indexes, fulltext index and triggers.
 * GetSchema drives the read. It fetches the names, then the objects, then calls GetTables, which
 * calls GetConstraints, GetIndexes, GetFulltextIndexes and GetTriggers and attaches their results
 * to each table by object id. Most readers follow one pattern. They resolve column ordinals on the
 * first row, read rows ordered by an owning id, and flush a group of child rows when that id
 * changes and once more after the loop. The remaining members are lookups by id or name, comparers
 * used for sorting, case-insensitive IndexOf searches, duplicate-name detection and checks for
 * whether a column is used by a constraint or index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace MSSQLServer
{
    public static class SchemaUtility
    {
        #region Helper

        /// <summary>
        /// Maps a sys.objects type code to an ObjectType. Null, empty or longer-than-two codes give
        /// Unknown. For example "U " and "U" give Table, "PK" gives PrimaryKey, "TR" gives
        /// SqlTrigger, and "IT" falls through to Unknown.
        /// </summary>
        private static DbObject.ObjectType GetObjectType(string type)
        {
            if ((type == null) || (type.Length == 0) || (type.Length > 2)) return DbObject.ObjectType.Unknown;

            // Single-letter type codes
            if ((type.Length == 1) || (type[1] == ' '))
            {
                switch (type[0])
                {
                    case 'C': return DbObject.ObjectType.CheckConstraint;
                    case 'D': return DbObject.ObjectType.DefaultConstraint;
                    case 'F': return DbObject.ObjectType.ForeignKey;
                    case 'P': return DbObject.ObjectType.SqlStoredProcedure;
                    case 'R': return DbObject.ObjectType.Rule;
                    case 'S': return DbObject.ObjectType.SystemTable;
                    case 'U': return DbObject.ObjectType.Table;
                    case 'V': return DbObject.ObjectType.View;
                    case 'X': return DbObject.ObjectType.ExtendedStoredProcedure;
                }
            }
            else if (type[0] == 'P')
            {
                if (type[1] == 'K') return DbObject.ObjectType.PrimaryKey;
            }
            else if (type[0] == 'U')
            {
                if (type[1] == 'Q') return DbObject.ObjectType.UniqueKey;
            }
            else if (type[0] == 'T')
            {
                if (type[1] == 'R') return DbObject.ObjectType.SqlTrigger;
            }

            // Reached for unlisted single letters and for any two-letter code other than PK, UQ
            // and TR.
            return DbObject.ObjectType.Unknown;
        }

        /// <summary>
        /// Orders children by ParentId first and then by name, ignoring case, so all constraints or
        /// triggers of one parent sit together. A null sorts before any object, and two nulls are
        /// equal. Example: (ParentId 5, "b") comes after (ParentId 5, "A") and before (ParentId 7,
        /// "a").
        /// </summary>
        public static int CompareChildName(DbObject l, DbObject r)
        {
            if (l == null) return (r == null) ? 0 : -1;
            else if (r == null) return 1;

            if (l.ParentId != r.ParentId) return (l.ParentId < r.ParentId) ? -1 : 1;

            return StringComparer.OrdinalIgnoreCase.Compare(l.Name, r.Name);
        }

        /// <summary>
        /// Orders by schema name and then by object name, both ordinal and case-insensitive, with
        /// nulls first as in CompareChildName. "dbo.Z" sorts before "sales.A" because the schema
        /// decides first.
        /// </summary>
        public static int CompareSchemaTableName(DbObject l, DbObject r)
        {
            if (l == null) return (r == null) ? 0 : -1;
            else if (r == null) return 1;

            int c = StringComparer.OrdinalIgnoreCase.Compare(l.SchemaName, r.SchemaName);
            if (c == 0) return StringComparer.OrdinalIgnoreCase.Compare(l.Name, r.Name);
            return c;
        }

        /// <summary>
        /// With schema "dbo" and name "Orders" this gives "[dbo].[Orders]". With a null or empty
        /// schema the name comes back unchanged and unbracketed. GetTables uses this text as a key
        /// into a dictionary filled from DbObject.FullName, so both must build identical strings
        /// for a table to be found.
        /// </summary>
        public static string GetScopedName(string name, string schemaName = null)
        {
            if (!String.IsNullOrEmpty(schemaName)) return String.Concat("[", schemaName, "].[", name, "]");
            return name;
        }

        /// <summary>
        /// Linear search returning the first element whose Id equals id. An id of 0 is treated as
        /// no object and yields null without searching, and every element must be non-null.
        /// </summary>
        public static DbObject Get(DbObject[] list, int id)
        {
            if ((list == null) || (id == 0)) return null;

            for (int i = 0; i < list.Length; ++i)
            {
                if (list[i].Id == id) return list[i];
            }
            return null;
        }

        /// <summary>
        /// Same search as the array overload but over any IList, with the same null and zero-id
        /// handling.
        /// </summary>
        public static DbObject Get(IList<DbObject> list, int id)
        {
            if ((list == null) || (id == 0)) return null;

            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i].Id == id) return list[i];
            }
            return null;
        }

        /// <summary>
        /// Searches in two passes so an exact-case match always wins over a case-insensitive one.
        /// With "Orders" and "ORDERS" in the list, a search for "ORDERS" returns the second through
        /// the first pass. A null or empty name throws ArgumentException. A null schemaName matches
        /// only objects whose SchemaName is also null.
        /// </summary>
        public static DbObject Get(DbObject[] list, string name, string schemaName = null)
        {
            if (String.IsNullOrEmpty(name)) throw new ArgumentException();

            if (list == null) return null;

            // Search exact match
            for (int i = 0; i < list.Length; ++i)
            {
                if ((list[i].SchemaName == schemaName) && (list[i].Name == name)) return list[i];
            }
            // Search case-insensitive match
            for (int i = 0; i < list.Length; ++i)
            {
                if ((StringComparer.OrdinalIgnoreCase.Compare(list[i].SchemaName, schemaName) == 0) &&
                    (StringComparer.OrdinalIgnoreCase.Compare(list[i].Name, name) == 0)) return list[i];
            }
            return null;
        }

        #endregion Helper

        #region Schema

        /// <summary>
        /// The order matters because GetTables needs the object array to look up each table and to
        /// resolve constraint owners. The three catalog reads run one after another on the same
        /// connection.
        /// </summary>
        public static Schema GetSchema(DbConnection connection)
        {
            string databaseName, schemaName, fulltextCatalogName;
            GetDatabaseSchemaName(connection, out databaseName, out schemaName, out fulltextCatalogName);

            DbObject[] objects = GetObjects(connection);
            Table[] tables = GetTables(connection, objects);
            return new Schema(databaseName, schemaName, fulltextCatalogName, objects, tables, null);
        }

        /// <summary>
        /// Runs one single-row query for the current database name, the default schema of the
        /// caller and the name of the default fulltext catalog. All outputs are set to null first,
        /// so they stay null if no row comes back.
        /// </summary>
        public static void GetDatabaseSchemaName(DbConnection connection,
                                                 out string databaseName, out string schemaName, out string fulltextCatalogName)
        {
            databaseName = null;
            schemaName = null;
            fulltextCatalogName = null;

            // Retrieve default fulltext catalog
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    "SELECT db_name() AS database_name, schema_name() AS 'schema_name', (SELECT TOP 1 name FROM sys.fulltext_catalogs WHERE is_default = 1) AS 'catalog_name'";

                // Under SequentialAccess, columns must be read in ascending ordinal order, which
                // is why 0, 1 and 2 are read in that order. Every reader in this class reads its
                // fields in the same order as its SELECT list, and reordering either side breaks
                // that rule.
                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);

                if (reader.Read())
                {
                    databaseName = reader.GetString(0);
                    schemaName = reader.GetString(1);
                    // The catalog subquery yields NULL when no catalog is marked default, so only
                    // this column is null-checked.
                    fulltextCatalogName = reader.IsDBNull(2) ? null : reader.GetString(2);
                }
                // The reader is closed before the command is disposed. No other command can run on
                // the same connection while a reader is open unless multiple active result sets
                // are enabled.
                reader.Close();
            }
        }
        #endregion Schema

        /// <summary>
        /// Returns one DbObject per row of sys.objects whose type is in the IN list, ordered by
        /// schema and name. Stored procedures and system tables are never selected here, although
        /// GetObjectType can map them.
        /// </summary>
        public static DbObject[] GetObjects(DbConnection connection)
        {
            List<DbObject> list = new List<DbObject>();

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT name, object_id, SCHEMA_NAME(schema_id) AS schema_name, type, parent_object_id, create_date, modify_date
                                        FROM sys.objects
                                        WHERE type IN ('U', 'V', 'D', 'F', 'PK', 'UQ', 'C', 'TR')
                                        ORDER BY SCHEMA_NAME(schema_id), name";

                // -1 marks an ordinal not yet resolved. The ordinals are looked up by column name
                // on the first row only and reused for the rest.
                int i_name = -1, i_object_id = -1, i_schema_name = -1, i_type = -1, i_parent_object_id = -1, i_create_date = -1, i_modify_date = -1;

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_name == -1)
                    {
                        i_name = reader.GetOrdinal("name");
                        i_object_id = reader.GetOrdinal("object_id");
                        i_schema_name = reader.GetOrdinal("schema_name");
                        i_type = reader.GetOrdinal("type");
                        i_parent_object_id = reader.GetOrdinal("parent_object_id");
                        i_create_date = reader.GetOrdinal("create_date");
                        i_modify_date = reader.GetOrdinal("modify_date");
                    }

                    // The raw type code, such as "PK" or a space-padded "U ", goes through
                    // GetObjectType. The parent_object_id is 0 for top-level objects such as
                    // tables and views.
                    list.Add(new DbObject(
                        reader.GetString(i_name), reader.GetInt32(i_object_id), reader.GetString(i_schema_name), GetObjectType(reader.GetString(i_type)),
                        reader.GetInt32(i_parent_object_id), reader.GetDateTime(i_create_date), reader.GetDateTime(i_modify_date)
                        ));
                }
                reader.Close();
            }
            return list.ToArray();
        }

        /// <summary>
        /// Loads all constraints, indexes, fulltext indexes and triggers first, then streams
        /// INFORMATION_SCHEMA.COLUMNS. Because those rows are ordered by schema, table and ordinal
        /// position, each table's columns arrive together and in column order. A Table is built
        /// each time the schema-and-table pair changes, and once more after the last row.
        /// </summary>
        public static Table[] GetTables(DbConnection connection, DbObject[] objects)
        {
            Constraint[] constraints = GetConstraints(connection, objects);
            Index[] indexes = null;
            FulltextSearchIndex[] fulltext_indexes = null;
            Trigger[] triggers = null;

            indexes = GetIndexes(connection, objects);
            fulltext_indexes = GetFulltextIndexes(connection);
            triggers = GetTriggers(connection, objects);

            // Dictionary.Add throws ArgumentException if two objects share a FullName. The
            // dictionary uses the default case-sensitive comparer, so the lookup key must match
            // the casing exactly.
            var fullNameToObject = new Dictionary<string, DbObject>();
            for (int i = 0; i < objects.Length; i++)
                fullNameToObject.Add(objects[i].FullName, objects[i]);

            List<Table> list = new List<Table>();

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE, COLLATION_NAME
                                        FROM INFORMATION_SCHEMA.COLUMNS
                                        ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION";

                int i_table_schema = -1, i_table_name = -1, i_column_name = -1, i_data_type = -1, i_length = -1,
                    i_numeric_precision = -1, i_numeric_scale = -1, i_is_nullable = -1, i_collation_name = -1;
                // A null curTableName means no table group is open yet, so the first row only
                // starts a group.
                string curTableName = null, curTableSchema = null;
                List<Column> tableColumnsList = new List<Column>();

                IDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_table_schema == -1)
                    {
                        i_table_schema = reader.GetOrdinal("TABLE_SCHEMA");
                        i_table_name = reader.GetOrdinal("TABLE_NAME");
                        i_column_name = reader.GetOrdinal("COLUMN_NAME");
                        i_data_type = reader.GetOrdinal("DATA_TYPE");
                        i_length = reader.GetOrdinal("CHARACTER_MAXIMUM_LENGTH");
                        i_numeric_precision = reader.GetOrdinal("NUMERIC_PRECISION");
                        i_numeric_scale = reader.GetOrdinal("NUMERIC_SCALE");
                        i_is_nullable = reader.GetOrdinal("IS_NULLABLE");
                        i_collation_name = reader.GetOrdinal("COLLATION_NAME");
                    }

                    string tableSchema = reader.GetString(i_table_schema);
                    string tableName = reader.GetString(i_table_name);

                    // add table using collected columns so far
                    if ((tableName != curTableName) || (tableSchema != curTableSchema))
                    {
                        if (curTableName != null)
                        {
                            DbObject obj;
                            // Tables and views missing from the object array drop out silently,
                            // and so do the columns collected for them.
                            if (fullNameToObject.TryGetValue(GetScopedName(curTableName, curTableSchema), out obj))
                            {
                                // Only tables, views and system tables become Table instances, and
                                // children are matched to them by object id. SingleOrDefault gives
                                // null when the table has no fulltext index and throws if more
                                // than one matches.
                                if (obj.IsTable || obj.IsView || obj.IsSystemTable)
                                    list.Add(new Table(obj, tableColumnsList.ToArray(),
                                                       (from c in constraints where (c.ParentId == obj.Id) select c).ToArray(),
                                                       (from c in indexes where (c.ObjectId == obj.Id) select c).ToArray(),
                                                       (from c in fulltext_indexes where (c.ObjectId == obj.Id) select c).SingleOrDefault(),
                                                       (from c in triggers where (c.ParentId == obj.Id) select c).ToArray(),
                                                       new List<Row>(), true));
                            }
                        }
                        curTableName = tableName;
                        curTableSchema = tableSchema;
                        // Clearing is safe only because ToArray copied the columns into the Table
                        // just built. Without the clear, the next table would inherit this table's
                        // columns.
                        tableColumnsList.Clear();
                    }

                    string colName = reader.GetString(i_column_name);
                    string dataType = reader.GetString(i_data_type);
                    // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types and -1 for max
                    // types such as varchar(max), so length can be null or -1.
                    int? length = reader.IsDBNull(i_length) ? null : (int?)reader.GetInt32(i_length);
                    // NUMERIC_PRECISION is a tinyint and NUMERIC_SCALE is an int in
                    // INFORMATION_SCHEMA.COLUMNS, hence GetByte and GetInt32. A getter that does
                    // not match the column type throws InvalidCastException.
                    byte? numPrec = reader.IsDBNull(i_numeric_precision) ? null : (byte?)reader.GetByte(i_numeric_precision);
                    int? numScale = reader.IsDBNull(i_numeric_scale) ? null : (int?)reader.GetInt32(i_numeric_scale);
                    // IS_NULLABLE holds the text "YES" or "NO", so any value other than "YES"
                    // means not nullable.
                    bool nullable = (reader.GetString(i_is_nullable) == "YES");
                    string collationName = reader.IsDBNull(i_collation_name) ? null : reader.GetString(i_collation_name);

                    Column col = new Column(colName, dataType, length, numPrec, numScale, nullable, collationName);
                    tableColumnsList.Add(col);
                }
                reader.Close();

                // add table using collected columns so far
                if (curTableName != null)
                {
                    DbObject obj;
                    if (fullNameToObject.TryGetValue(GetScopedName(curTableName, curTableSchema), out obj))
                    {
                        if (obj.IsTable || obj.IsView || obj.IsSystemTable)
                            list.Add(new Table(obj, tableColumnsList.ToArray(),
                                               (from c in constraints where (c.ParentId == obj.Id) select c).ToArray(),
                                               (from c in indexes where (c.ObjectId == obj.Id) select c).ToArray(),
                                               (from c in fulltext_indexes where (c.ObjectId == obj.Id) select c).SingleOrDefault(),
                                               (from c in triggers where (c.ParentId == obj.Id) select c).ToArray(),
                                               new List<Row>(), true));
                    }
                }
            }

            // Sorts by the Table type's own comparison rather than by the query order.
            list.Sort();

            return list.ToArray();
        }

        /// <summary>
        /// Collects three kinds of constraint in turn: primary and unique keys with their ordered
        /// columns, default constraints, and foreign keys with their paired columns. All of them
        /// are then sorted by parent id and name.
        /// </summary>
        public static Constraint[] GetConstraints(DbConnection connection, DbObject[] objects)
        {
            List<Constraint> constraints = new List<Constraint>();

            // Key constraints

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // Each key constraint joins to the index columns of the unique index behind it.
                // Ordering by constraint and key_ordinal keeps each constraint's rows together and
                // its columns in key order.
                command.CommandText =
                    @"SELECT k.object_id, objectproperty(k.object_id,'CnstIsClustKey') AS is_clustered, col_name(c.object_id, c.column_id) AS column_name
                                        FROM	sys.key_constraints k JOIN sys.index_columns c
		                                        ON c.object_id = k.parent_object_id
		                                        AND c.index_id = k.unique_index_id
                                        ORDER BY k.object_id, c.key_ordinal";

                int i_object_id = -1, i_is_clustered = -1, i_column_name = -1;
                // 0 marks no open constraint group. The clustered flag is saved from the first row
                // of each group.
                int curObjectId = 0;
                int curClusteredFlag = 0;
                List<string> colList = new List<string>();

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_is_clustered = reader.GetOrdinal("is_clustered");
                        i_column_name = reader.GetOrdinal("column_name");
                    }

                    int objId = reader.GetInt32(i_object_id);
                    // objectproperty returns an int here, 1 meaning clustered. It is read on every
                    // row, but only the value from a group's first row is kept.
                    int clusteredFlag = reader.GetInt32(i_is_clustered);

                    // add constraint using collected columns so far
                    if (objId != curObjectId)
                    {
                        // Flushes the previous key constraint with its collected columns before
                        // starting the new group. Get resolves the constraint's own DbObject from
                        // the object array.
                        if (curObjectId != 0) constraints.Add(new KeyConstraint(Get(objects, curObjectId), colList.ToArray(), (curClusteredFlag == 1)));
                        curObjectId = objId;
                        curClusteredFlag = clusteredFlag;
                        colList.Clear();
                    }

                    colList.Add(reader.GetString(i_column_name));
                }

                // Adds the last key constraint, which the loop never flushes. An empty result
                // leaves curObjectId at 0 and adds nothing.
                if (curObjectId != 0) constraints.Add(new KeyConstraint(Get(objects, curObjectId), colList.ToArray(), (curClusteredFlag == 1)));

                reader.Close();
            }

            // Default constraints

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT object_id, col_name(parent_object_id, parent_column_id) AS column_name, Definition, is_system_named
                                        FROM sys.default_constraints";

                int i_object_id = -1, i_column_name = -1, i_definition = -1, i_is_system_named = -1;

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_column_name = reader.GetOrdinal("column_name");
                        i_definition = reader.GetOrdinal("Definition");
                        i_is_system_named = reader.GetOrdinal("is_system_named");
                    }

                    // is_system_named is inverted here, so the last argument is true when the
                    // constraint was given a name explicitly.
                    constraints.Add(new DefaultConstraint(Get(objects, reader.GetInt32(i_object_id)),
                                      reader.GetString(i_column_name), reader.GetString(i_definition), !reader.GetBoolean(i_is_system_named)
                                      ));
                }

                reader.Close();
            }

            // Referential constraints

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT k.object_id, k.referenced_object_id, k.update_referential_action, k.delete_referential_action,
                                               k.is_disabled, k.is_system_named,
                                               col_name(c.parent_object_id, c.parent_column_id) column_name,
                                               col_name(c.referenced_object_id, c.referenced_column_id) referenced_column_name
                                        FROM sys.foreign_keys k JOIN sys.foreign_key_columns c 
                                          ON k.object_id = c.constraint_object_id
                                        ORDER BY k.object_id, c.constraint_column_id";

                int i_object_id = -1, i_referenced_object_id = -1, i_update_referential_action = -1, i_delete_referential_action = -1,
                    i_is_disabled = -1, i_is_system_named = -1,
                    i_column_name = -1, i_referenced_column_name = -1;
                // These hold the attributes of the open foreign key taken from its first row. A
                // curObjectId of 0 means no group is open.
                int curObjectId = 0, curReferencedObjectId = 0;
                byte curUpdateReferentialAction = 0, curDeleteReferentialAction = 0;
                bool curIsDisabled = false, curIsNameExplicit = false;
                List<string> fkColumnList = new List<string>(), pkColumnList = new List<string>();

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_referenced_object_id = reader.GetOrdinal("referenced_object_id");
                        i_update_referential_action = reader.GetOrdinal("update_referential_action");
                        i_delete_referential_action = reader.GetOrdinal("delete_referential_action");
                        i_is_disabled = reader.GetOrdinal("is_disabled");
                        i_is_system_named = reader.GetOrdinal("is_system_named");
                        i_column_name = reader.GetOrdinal("column_name");
                        i_referenced_column_name = reader.GetOrdinal("referenced_column_name");
                    }

                    int objId = reader.GetInt32(i_object_id);
                    int referencedObjId = reader.GetInt32(i_referenced_object_id);
                    // The referential actions are tinyint catalog codes, read with GetByte and
                    // later cast directly to ReferenceAction. The enum values must therefore equal
                    // the catalog codes.
                    int updateRA = reader.GetByte(i_update_referential_action);
                    int deleteRA = reader.GetByte(i_delete_referential_action);
                    bool isDisabled = reader.GetBoolean(i_is_disabled);
                    // The flag is stored inverted and inverted again when passed on, so the
                    // constructor receives the raw is_system_named value. Example: is_system_named
                    // true gives isNameExplicit false, and !false passes true.
                    bool isNameExplicit = !reader.GetBoolean(i_is_system_named);

                    // add constraint using collected columns so far
                    if (objId != curObjectId)
                    {
                        if (curObjectId != 0)
                        {
                            // The referenced table's name and schema come from the object array by
                            // referenced_object_id, not from the query.
                            DbObject ft = Get(objects, curReferencedObjectId);
                            constraints.Add(new ForeignKeyConstraint(Get(objects, curObjectId), fkColumnList.ToArray(),
                                                                      ft.Name, ft.SchemaName, pkColumnList.ToArray(),
                                                                      (ForeignKeyConstraint.ReferenceAction)curUpdateReferentialAction,
                                                                      (ForeignKeyConstraint.ReferenceAction)curDeleteReferentialAction,
                                                                      curIsDisabled, !curIsNameExplicit
                                                                      ));
                        }
                        curObjectId = objId;
                        curReferencedObjectId = referencedObjId;
                        curUpdateReferentialAction = (byte)updateRA;
                        curDeleteReferentialAction = (byte)deleteRA;
                        curIsDisabled = isDisabled;
                        curIsNameExplicit = isNameExplicit;
                        fkColumnList.Clear();
                        pkColumnList.Clear();
                    }

                    // Both lists grow together on every row, so index i of the foreign-key columns
                    // pairs with index i of the referenced columns.
                    fkColumnList.Add(reader.GetString(i_column_name));
                    pkColumnList.Add(reader.GetString(i_referenced_column_name));
                }

                // Flushes the final foreign key, because the loop only flushes when a new
                // constraint id appears.
                if (curObjectId != 0)
                {
                    DbObject ft = Get(objects, curReferencedObjectId);
                    constraints.Add(new ForeignKeyConstraint(Get(objects, curObjectId), fkColumnList.ToArray(),
                                                              ft.Name, ft.SchemaName, pkColumnList.ToArray(),
                                                              (ForeignKeyConstraint.ReferenceAction)curUpdateReferentialAction,
                                                              (ForeignKeyConstraint.ReferenceAction)curDeleteReferentialAction,
                                                              curIsDisabled, !curIsNameExplicit
                                                              ));
                }

                reader.Close();
            }

            // Sorting by parent id and name interleaves the three kinds, so each table's key,
            // default and foreign-key constraints end up adjacent.
            constraints.Sort(CompareChildName);

            return constraints.ToArray();
        }

        /// <summary>
        /// Works in two passes. The first builds an Index for every row of sys.indexes except
        /// heaps, whose index_id is 0, and except unique-constraint and primary-key indexes, which
        /// are already described by KeyConstraint. The second pass reads every index column and
        /// replaces each matching Index with a copy that carries its key and included columns.
        /// </summary>
        public static Index[] GetIndexes(DbConnection connection, DbObject[] objects)
        {
            List<Index> indexList = new List<Index>();

            // Get basic index informations and create Index instances

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT object_id, index_id, name, type, is_unique, filter_definition, is_disabled
                                        FROM sys.indexes
                                        WHERE index_id > 0 AND is_unique_constraint = 0 AND is_primary_key = 0";

                int i_object_id = -1, i_index_id = -1, i_name = -1, i_type = -1, i_is_unique = -1, i_is_disabled = -1, i_filter_definition = -1;

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_index_id = reader.GetOrdinal("index_id");
                        i_name = reader.GetOrdinal("name");
                        i_type = reader.GetOrdinal("type");
                        i_is_unique = reader.GetOrdinal("is_unique");
                        i_is_disabled = reader.GetOrdinal("is_disabled");
                        i_filter_definition = reader.GetOrdinal("filter_definition");
                    }

                    // The type byte is cast straight to IndexType. filter_definition is NULL for
                    // unfiltered indexes. Both column arguments stay null until the second pass
                    // fills them.
                    indexList.Add(new Index(reader.GetInt32(i_object_id), reader.GetInt32(i_index_id), reader.GetString(i_name), (Index.IndexType)reader.GetByte(i_type),
                                            reader.GetBoolean(i_is_unique), reader.IsDBNull(i_filter_definition) ? null : reader.GetString(i_filter_definition),
                                            reader.GetBoolean(i_is_disabled), null, null
                                            ));
                }
                reader.Close();
            }

            // Get the columns for each index
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // This query covers all indexes, including the key-constraint indexes skipped
                // above. Their groups find no entry in indexList and are discarded.
                command.CommandText =
                    @"SELECT object_id, index_id, col_name(object_id, column_id) AS column_name, is_descending_key, is_included_column
                                        FROM sys.index_columns
                                        ORDER BY object_id, index_id, index_column_id";

                int i_object_id = -1, i_index_id = -1, i_column_name = -1, i_is_descending_key = -1, i_is_included_column = -1;
                List<KeyColumn> columnsList = new List<KeyColumn>();
                List<string> includedColumnsList = new List<string>();
                // An index is identified by the pair of object id and index id, because index ids
                // repeat across tables.
                int curObjectId = 0, curIndexId = 0;

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_index_id = reader.GetOrdinal("index_id");
                        i_column_name = reader.GetOrdinal("column_name");
                        i_is_descending_key = reader.GetOrdinal("is_descending_key");
                        i_is_included_column = reader.GetOrdinal("is_included_column");
                    }

                    int objId = reader.GetInt32(i_object_id);
                    int indexId = reader.GetInt32(i_index_id);
                    // col_name may return NULL, and the null is kept as the column name.
                    string colName = reader.IsDBNull(i_column_name) ? null : reader.GetString(i_column_name);
                    bool isDescKey = reader.GetBoolean(i_is_descending_key);
                    bool isIncCol = reader.GetBoolean(i_is_included_column);

                    // add columns of index using collected columns so far
                    if ((curObjectId != objId) || (curIndexId != indexId))
                    {
                        if (curObjectId != 0)
                        {
                            // The lookup is a linear FindIndex for each group. Index.New returns a
                            // new instance, so the list slot is overwritten with the version that
                            // has columns.
                            int k = indexList.FindIndex(i => ((i.ObjectId == curObjectId) && (i.IndexId == curIndexId)));
                            if (k >= 0)
                            {
                                indexList[k] = indexList[k].New(columnsList.ToArray(), includedColumnsList.ToArray());
                            }
                        }
                        curObjectId = objId;
                        curIndexId = indexId;
                        columnsList.Clear();
                        includedColumnsList.Clear();
                    }

                    // Included columns have no sort order and go to their own name list. Key
                    // columns become KeyColumn entries, descending when is_descending_key is set.
                    if (isIncCol)
                        includedColumnsList.Add(colName);
                    else
                        columnsList.Add(new KeyColumn(colName, isDescKey ? SortOrder.Descending : SortOrder.Ascending));
                }

                // Flushes the last index group after the loop. An Index that has no rows in
                // sys.index_columns keeps null column arrays.
                if (curObjectId != 0)
                {
                    int k = indexList.FindIndex(i => ((i.ObjectId == curObjectId) && (i.IndexId == curIndexId)));
                    if (k >= 0)
                    {
                        indexList[k] = indexList[k].New(columnsList.ToArray(), includedColumnsList.ToArray());
                    }
                }

                reader.Close();
            }

            // Sorted by the comparer defined on Index, by object id and name as its name states.
            indexList.Sort(Index.CompareObjectIdName);

            return indexList.ToArray();
        }

        /// <summary>
        /// Builds one Trigger per row of sys.triggers whose object id is in the object array.
        /// Triggers not found there are skipped. The result is sorted so each table's triggers sit
        /// together by name.
        /// </summary>
        public static Trigger[] GetTriggers(DbConnection connection, DbObject[] objects)
        {
            List<Trigger> list = new List<Trigger>();

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT object_id, object_definition(object_id) AS definition, is_disabled, is_instead_of_trigger
                                        FROM sys.triggers";

                int i_object_id = -1, i_definition = -1, i_is_disabled = -1, i_is_instead_of_trigger = -1;

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_definition = reader.GetOrdinal("definition");
                        i_is_disabled = reader.GetOrdinal("is_disabled");
                        i_is_instead_of_trigger = reader.GetOrdinal("is_instead_of_trigger");
                    }

                    // Get matches by the trigger's own object id. GetTables later matches triggers
                    // to tables by ParentId, taken from the same DbObject.
                    DbObject obj = Get(objects, reader.GetInt32(i_object_id));
                    if (obj != null)
                    {
                        list.Add(new Trigger(obj, reader.IsDBNull(i_definition) ? null : reader.GetString(i_definition),
                                             reader.GetBoolean(i_is_disabled), reader.GetBoolean(i_is_instead_of_trigger)));
                    }
                }
                reader.Close();
            }

            list.Sort(CompareChildName);

            return list.ToArray();
        }

        /// <summary>
        /// Builds one FulltextSearchIndex per fulltext index, with its key index name, catalog,
        /// optional stoplist, change tracking state, crawl type and enabled flag, leaving the
        /// columns null. A second query then groups the fulltext index columns by object id and
        /// rebuilds each entry with its column array.
        /// </summary>
        public static FulltextSearchIndex[] GetFulltextIndexes(DbConnection connection)
        {
            List<FulltextSearchIndex> list = new List<FulltextSearchIndex>();

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // The LEFT OUTER JOIN keeps indexes with no stoplist, whose stoplist name is NULL.
                // The inner joins drop an index that has no matching catalog or key index row.
                command.CommandText =
                    @"SELECT fi.object_id, object_name(fi.object_id) AS obj_name, fi.unique_index_id AS index_id, i.name AS key_index_name, sl.name AS stoplist_name, fc.name AS catalog_name, change_tracking_state, crawl_type, fi.is_enabled
                                        FROM sys.fulltext_indexes fi 
                                         JOIN sys.fulltext_catalogs fc
                                           ON fi.fulltext_catalog_id = fc.fulltext_catalog_id
                                         LEFT OUTER JOIN sys.fulltext_stoplists sl
                                           ON fi.stoplist_id = sl.stoplist_id
                                         JOIN sys.indexes i
                                           ON fi.object_id = i.object_id AND fi.unique_index_id = i.index_id";

                int i_object_id = -1, i_is_enabled = -1, i_obj_name = -1, i_index_id = -1, i_key_index_name = -1, i_stoplist_name = -1, i_catalog_name = -1,
                    i_change_tracking_state = -1, i_crawl_type = -1;

                // Turns the one-letter change_tracking_state code into the enum. Null is mapped
                // through the empty string, and every unlisted code becomes Unknown.
                Func<string, FulltextSearchIndex.eChangeTrackingState> eChangeTrackingStateFromString = state =>
                {
                    switch (state ?? "")
                    {
                        case "M": return FulltextSearchIndex.eChangeTrackingState.Manual;
                        case "A": return FulltextSearchIndex.eChangeTrackingState.Auto;
                        case "O": return FulltextSearchIndex.eChangeTrackingState.Off;
                        default: return FulltextSearchIndex.eChangeTrackingState.Unknown;
                    }
                };

                // Turns the one-letter crawl_type code into the enum. Null and unlisted codes
                // become Unknown in the same way.
                Func<string, FulltextSearchIndex.eCrawlType> eCrawlTypeFromString = crawlType =>
                {
                    switch (crawlType ?? "")
                    {
                        case "F": return FulltextSearchIndex.eCrawlType.Full;
                        case "I": return FulltextSearchIndex.eCrawlType.Incremental;
                        case "U": return FulltextSearchIndex.eCrawlType.Update;
                        case "P": return FulltextSearchIndex.eCrawlType.FullPaused;
                        default: return FulltextSearchIndex.eCrawlType.Unknown;
                    }
                };

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess|CommandBehavior.SingleResult);
                while(reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_obj_name = reader.GetOrdinal("obj_name");
                        i_index_id = reader.GetOrdinal("index_id");
                        i_key_index_name = reader.GetOrdinal("key_index_name");
                        i_stoplist_name = reader.GetOrdinal("stoplist_name");
                        i_catalog_name = reader.GetOrdinal("catalog_name");
                        i_change_tracking_state = reader.GetOrdinal("change_tracking_state");
                        i_crawl_type = reader.GetOrdinal("crawl_type");
                        i_is_enabled = reader.GetOrdinal("is_enabled");
                    }

                    // The fifth argument, the column array, is null here and is filled in by the
                    // second query. Change tracking state and crawl type are read with no null
                    // check, unlike the name columns.
                    list.Add(new FulltextSearchIndex(reader.GetInt32(i_object_id), reader.IsDBNull(i_obj_name) ? null : reader.GetString(i_obj_name), reader.GetInt32(i_index_id),
                                                reader.IsDBNull(i_key_index_name) ? null : reader.GetString(i_key_index_name), null,
                                                reader.IsDBNull(i_stoplist_name) ? null : reader.GetString(i_stoplist_name),
                                                reader.IsDBNull(i_catalog_name) ? null : reader.GetString(i_catalog_name),
                                 eChangeTrackingStateFromString(reader.GetString(i_change_tracking_state)), eCrawlTypeFromString(reader.GetString(i_crawl_type)),
                                 reader.GetBoolean(i_is_enabled)
                                                ));
                }
                reader.Close();
            }

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @"SELECT ic.object_id, col_name(ic.object_id, ic.column_id) AS column_name, col_name(ic.object_id, ic.type_column_id) AS type_column_name, cast(l.lcid as varchar) As language
                                         FROM sys.fulltext_index_columns ic JOIN sys.syslanguages l
											ON ic.language_id = l.lcid
                                         ORDER BY object_id, column_id";

                int i_object_id = -1, i_column_name = -1, i_type_column_name = -1, i_language = -1;
                int curObjectId = 0;
                List<FulltextIndexColumn> columnsList = new List<FulltextIndexColumn>();

                DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult);
                while (reader.Read())
                {
                    // Once, retrieve ordinals
                    if (i_object_id == -1)
                    {
                        i_object_id = reader.GetOrdinal("object_id");
                        i_column_name = reader.GetOrdinal("column_name");
                        i_type_column_name = reader.GetOrdinal("type_column_name");
                        i_language = reader.GetOrdinal("language");
                    }

                    int objId = reader.GetInt32(i_object_id);

                    // add fulltext index using collected columns so far
                    if ((curObjectId != objId))
                    {
                        if (curObjectId != 0)
                        {
                            // Entries are found by object id alone, which works because a table
                            // has at most one fulltext index.
                            int k = list.FindIndex(i => (i.ObjectId == curObjectId));
                            if (k >= 0)
                            {
                                FulltextSearchIndex idx = list[k];
                                // A new FulltextSearchIndex is built with every field copied from
                                // the old entry and only the columns replaced. ToArray copies the
                                // list, which makes the Clear that follows safe.
                                list[k] = new FulltextSearchIndex(idx.ObjectId, idx.ObjectName, idx.IndexId, idx.KeyIndexName, columnsList.ToArray(), idx.StopList,
                                                           idx.CatalogName, idx.ChangeTrackingState, idx.CrawlType, idx.IsEnabled);
                            }
                        }
                        curObjectId = objId;
                        columnsList.Clear();
                    }

                    // A null column name is kept as null, while a null type column or language
                    // becomes the empty string.
                    columnsList.Add (new FulltextIndexColumn (reader.IsDBNull (i_column_name) ? null : reader.GetString (i_column_name),
                           reader.IsDBNull (i_type_column_name) ? "" : reader.GetString (i_type_column_name),
                           reader.IsDBNull (i_language) ? "" : reader.GetString (i_language)));
                }

                // Flushes the final group of fulltext columns. A fulltext index with no column
                // rows keeps a null column array.
                if (curObjectId != 0)
                {
                    int k = list.FindIndex(i => (i.ObjectId == curObjectId));
                    if (k >= 0)
                    {
                        FulltextSearchIndex idx = list[k];
                        list[k] = new FulltextSearchIndex(idx.ObjectId, idx.ObjectName, idx.IndexId, idx.KeyIndexName, columnsList.ToArray(), idx.StopList,
                                                   idx.CatalogName, idx.ChangeTrackingState, idx.CrawlType, idx.IsEnabled);
                    }
                }

                reader.Close();
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns false for a null constraint, and otherwise tests the constraint's columns by
        /// case-insensitive name.
        /// </summary>
        public static bool IsColumnReferenced(KeyConstraint constraint, string name)
        {
            return (constraint != null) && (IndexOf(constraint.Columns, name) >= 0);
        }

        public static bool IsColumnReferenced(ForeignKeyConstraint constraint, string name)
        {
            return (constraint != null) && (IndexOf(constraint.Columns, name) >= 0);
        }

        /// <summary>
        /// Unlike the overload above, this one tests the referenced columns in the target table,
        /// not the foreign key's own columns.
        /// </summary>
        public static bool IsColumnReferencedInReference(ForeignKeyConstraint constraint, string name)
        {
            return (constraint != null) && (IndexOf(constraint.ReferencedColumns, name) >= 0);
        }

        /// <summary>
        /// A column counts as referenced by an index whether it is a key column or an included
        /// column.
        /// </summary>
        public static bool IsColumnReferenced(Index index, string name)
        {
            return (index != null) && ((IndexOf(index.Columns, name) >= 0) || (IndexOf(index.IncludedColumns, name) >= 0));
        }

        public static bool IsColumnReferenced(FulltextSearchIndex index, string name)
        {
            return (index != null) && (IndexOf(index.Columns, name) >= 0);
        }

        /// <summary>
        /// The as casts return null for any other constraint kind, which the overloads treat as
        /// false, so default and other constraints never count. Foreign keys count only through
        /// their local columns. The fulltext index is checked only when keepTypeAligned is true.
        /// Table.Constraints and Table.Indexes must be non-null for the loops.
        /// </summary>
        public static bool IsColumnReferenced(Table table, string name, bool keepTypeAligned = true)
        {
            if (table == null) return false;
            foreach (Constraint constraint in table.Constraints)
            {
                if (IsColumnReferenced(constraint as KeyConstraint, name)) return true;
                if (IsColumnReferenced(constraint as ForeignKeyConstraint, name)) return true;
            }
            foreach (Index index in table.Indexes)
            {
                if (IsColumnReferenced(index, name)) return true;
            }
            if ((keepTypeAligned) && (table.FulltextSearchIndex != null))
            {
                if (IsColumnReferenced(table.FulltextSearchIndex, name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a Dictionary&lt;string,Column> from columns.
        /// </summary>
        /// <param name="columns">input array of columns</param>
        /// <returns>dictionary mapping of column names to columns</returns>
        public static Dictionary<string, Column> GetName2Column(Column[] columns)
        {
            // Returns null both for null input and for a name repeated in any casing. For example,
            // columns "Id" and "ID" give null, so callers cannot tell the two cases apart from the
            // result.
            if (columns == null) return null;
            Dictionary<string, Column> name2col = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            foreach (Column col in columns)
            {
                if (name2col.ContainsKey(col.Name)) return null;
                name2col.Add(col.Name, col);
            }
            return name2col;
        }

        /// <summary>
        /// Find values from a string array which appear more than once in that array.
        /// </summary>
        /// <param name="names">array of string values</param>
        /// <returns>array of duplicate strings or null if 'names' is null</returns>
        public static string[] GetDuplicateNames(string[] names)
        {
            // Repeats are found case-insensitively through the map, but the duplicates list uses
            // the case-sensitive List.Contains. Trace for ["a","A","a"]: the map holds "a", then
            // "A" hits and is added, then the second "a" hits and is added too because "a" is not
            // equal to "A", giving ["A","a"]. A null entry makes ContainsKey throw.
            if (names == null) return null;
            List<string> duplicates = new List<string>();
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                if (map.ContainsKey(name))
                {
                    if (!duplicates.Contains(name)) duplicates.Add(name);
                }
                else
                {
                    map.Add(name, name);
                }
            }
            return duplicates.ToArray();
        }

        /// <summary>
        /// Find column names which appear more than once in the 'columns' array.
        /// </summary>
        /// <param name="columns">array of Column objects</param>
        /// <returns>array of duplicate column names or null if 'columns' is null</returns>
        public static string[] GetDuplicateNames(Column[] columns)
        {
            // Same scheme as the string overload, keyed by Column.Name. A name is listed as it
            // appears in the repeating column.
            if (columns == null) return null;
            List<string> duplicates = new List<string>();
            Dictionary<string, Column> map = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            foreach (Column col in columns)
            {
                if (map.ContainsKey(col.Name))
                {
                    if (!duplicates.Contains(col.Name)) duplicates.Add(col.Name);
                }
                else
                {
                    map.Add(col.Name, col);
                }
            }
            return duplicates.ToArray();
        }

        /// <summary>
        /// Find constraint names which appear more than once in the 'constraints' array.
        /// </summary>
        /// <param name="constraints">array of Constraint objects</param>
        /// <returns>array of duplicate constraint names or null if 'constraints' is null</returns>
        public static string[] GetDuplicateNames(Constraint[] constraints)
        {
            // Same scheme keyed by Constraint.Name, so a key constraint and a foreign key sharing
            // a name, in any casing, are reported.
            if (constraints == null) return null;
            List<string> duplicates = new List<string>();
            Dictionary<string, Constraint> map = new Dictionary<string, Constraint>(StringComparer.OrdinalIgnoreCase);
            foreach (Constraint constraint in constraints)
            {
                if (map.ContainsKey(constraint.Name))
                {
                    if (!duplicates.Contains(constraint.Name)) duplicates.Add(constraint.Name);
                }
                else
                {
                    map.Add(constraint.Name, constraint);
                }
            }
            return duplicates.ToArray();
        }

        /// <summary>
        /// Find column names which appear more than once in the 'columns' array.
        /// </summary>
        /// <param name="columns">array of KeyColumn objects</param>
        /// <returns>array of duplicate column names or null if 'columns' is null</returns>
        public static string[] GetDuplicateNames(KeyColumn[] columns)
        {
            // Same scheme keyed by KeyColumn.Name, for example to find a column listed twice in
            // one index key.
            if (columns == null) return null;
            List<string> duplicates = new List<string>();
            Dictionary<string, KeyColumn> map = new Dictionary<string, KeyColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyColumn col in columns)
            {
                if (map.ContainsKey(col.Name))
                {
                    if (!duplicates.Contains(col.Name)) duplicates.Add(col.Name);
                }
                else
                {
                    map.Add(col.Name, col);
                }
            }
            return duplicates.ToArray();
        }

        #region indexof string[]

        /// <summary>
        /// Finds a string in a string array.
        /// </summary>
        /// <param name="names">string array to search in</param>
        /// <param name="name">string to find</param>
        /// <returns>index of (first) string found or -1 if it is not in the list</returns>
        public static int IndexOf(string[] names, string name)
        {
            // A null array yields -1 rather than throwing.
            if (names == null) return -1;
            for (int i = 0; i < names.Length; i++)
            {
                // Ordinal and case-insensitive, so "ID" finds "id". A null name matches a null
                // entry, because the comparer treats two nulls as equal.
                if (StringComparer.OrdinalIgnoreCase.Compare(names[i], name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds a column by name in the array of columns.
        /// </summary>
        /// <param name="columns">collection of columns</param>
        /// <param name="name">name of column to find</param>
        /// <returns>index of (first) column found or -1 if it is not in the list</returns>
        public static int IndexOf(Column[] columns, string name)
        {
            // Compares by Column.Name with the same case-insensitive rule. Every element must be
            // non-null.
            if (columns == null) return -1;
            for (int i = 0; i < columns.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(columns[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds the first constraint whose name matches ignoring case, or returns -1. A null array
        /// also gives -1.
        /// </summary>
        public static int IndexOf(Constraint[] constraints, string name)
        {
            if (constraints == null) return -1;
            for (int i = 0; i < constraints.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(constraints[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Searches key columns by name alone, so a column found here may be either ascending or
        /// descending.
        /// </summary>
        public static int IndexOf(KeyColumn[] columns, string name)
        {
            if (columns == null) return -1;
            for (int i = 0; i < columns.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(columns[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Matches on index name only, so indexes with the same name on different tables cannot be
        /// told apart.
        /// </summary>
        public static int IndexOf(Index[] indexes, string name)
        {
            if (indexes == null) return -1;
            for (int i = 0; i < indexes.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(indexes[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds the first trigger whose name matches ignoring case, or returns -1, with a null
        /// array also giving -1.
        /// </summary>
        public static int IndexOf(Trigger[] triggers, string name)
        {
            if (triggers == null) return -1;
            for (int i = 0; i < triggers.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(triggers[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Used by IsColumnReferenced for fulltext indexes. A null column name, kept as read from
        /// the catalog, can match only a null search name.
        /// </summary>
        public static int IndexOf(FulltextIndexColumn[] columns, string name)
        {
            if (columns == null) return -1;
            for (int i = 0; i < columns.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(columns[i].Name, name) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Same search over any IList of fulltext index columns, with the same null and case
        /// handling as the array overload.
        /// </summary>
        public static int IndexOf(IList<FulltextIndexColumn> columns, string name)
        {
            if (columns == null) return -1;
            for (int i = 0; i < columns.Count; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(columns[i].Name, name) == 0) return i;
            }
            return -1;
        }

        #endregion indexof string[]
    }
}
