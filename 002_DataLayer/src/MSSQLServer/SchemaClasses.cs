/*
 * Models a SQL Server schema in memory: named objects, tables and views with their columns,
 * constraints, indexes, full-text index, triggers and rows, plus per-table DDL change logs and an
 * exception type. DbName carries the schema-scoped name and an ordering by ParentId, then schema,
 * then name, and DbObject adds id, type and dates on top of it. Each specialised type can be built
 * from an existing DbObject, whose fields it copies before checking that Type fits, or from scalar
 * values. Most fields are readonly, so Clone and Rename return new instances, and each copies
 * arrays to a different depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MSSQLServer
{
    /// <summary>
    /// Plain mutable holder with no constructor and no validation, so every field starts null until
    /// the caller sets it. RightPart is typed object and can carry a value of any type, while the
    /// other three parts are strings.
    /// </summary>
    public class ValidatorRowWhereExpression
    {
        public string LeftPart;
        public string ComparisonOperator;
        public object RightPart;
        public string ConjunctionOperator;
    }
}

namespace MSSQLServer
{
    #region Db Source Model
    /// <summary>
    /// DbName represents the name of a SQL object and the database object.
    /// </summary>
    [Serializable]
    public class DbName : IComparable<DbName>
    {
        /// <summary>
        /// All four fields are readonly and are set only in constructors, so a rename produces a
        /// new instance instead of editing this one.
        /// </summary>
        public readonly string Name;
        public readonly string SchemaName;
        /// <summary>
        /// Holds whatever int the caller passes. The ObjectType overload stores the enum's numeric
        /// value here, and DdlLog and TableDdlLog pass 0. CompareTo and DbNameComparer both look at
        /// this value before anything else.
        /// </summary>
        public readonly int ParentId;
        /// <summary>
        /// Derived once in the primary constructor from name and schema through
        /// SchemaUtility.GetScopedName and never recomputed, so it stays in step with Name and
        /// SchemaName only because those are readonly too.
        /// </summary>
        public readonly string FullName; // unique name among all database objects

        public DbName(string name, string schemaName, int parentId)
        {
            this.Name = name;
            this.SchemaName = schemaName;
            this.ParentId = parentId;
            this.FullName = SchemaUtility.GetScopedName(name, schemaName);
        }
        /// <summary>
        /// Casts the enum to int, so each ObjectType member's position decides both ParentId and
        /// the sort order in CompareTo. For example, Table gives 1 and View gives 2, so every table
        /// sorts before every view.
        /// </summary>
        public DbName(string name, string schemaName, DbObject.ObjectType type)
            : this(name, schemaName, (int)type)
        {
        }
        /// <summary>
        /// Copies the already computed FullName instead of calling GetScopedName again, so the copy
        /// matches its source exactly.
        /// </summary>
        public DbName(DbName name)
        {
            this.Name = name.Name;
            this.SchemaName = name.SchemaName;
            this.ParentId = name.ParentId;
            this.FullName = name.FullName;
        }
        /// <summary>
        /// Compares schema and name case-insensitively, and any instance sorts after null. Example:
        /// ("Orders","dbo",1) against ("orders","DBO",1) gives 0, while the same names with
        /// ParentId 1 against 2 give -1 whatever the strings are.
        /// </summary>
        public int CompareTo(DbName other)
        {
            if (other == null) return 1;
            if (this.ParentId != other.ParentId) return (this.ParentId < other.ParentId) ? -1 : 1; // ascending in types
            int ret = StringComparer.OrdinalIgnoreCase.Compare(this.SchemaName, other.SchemaName); // ascending in schemas
            if (ret == 0) return StringComparer.OrdinalIgnoreCase.Compare(this.Name, other.Name); // ascending in names
            return ret;
        }
        public override string ToString()
        {
            return this.FullName;
        }
    }
    /// <summary>
    /// DbNameComparer compares DbName objects.
    /// </summary>
    [Serializable]
    public sealed class DbNameComparer : IEqualityComparer<DbName>
    {
        /// <summary>
        /// Two nulls are equal, and a null on the left equals only a null on the right. A non-null
        /// left with a null right is unequal because CompareTo returns 1. Otherwise, equal means
        /// the same ParentId, schema and name, ignoring case.
        /// </summary>
        public bool Equals(DbName l, DbName r) { return (l == null) ? (r == null) : (l.CompareTo(r) == 0); }
        /// <summary>
        /// XORs ParentId with a case-insensitive hash of FullName, and null hashes to 0.
        /// </summary>
        public int GetHashCode(DbName name) { return (name == null) ? 0 : name.ParentId ^ StringComparer.OrdinalIgnoreCase.GetHashCode(name.FullName); }
    }

    /// <summary>
    /// DbObject represents a SQL object in database.
    /// </summary>
    [Serializable]
    public class DbObject : DbName
    {
        /// <summary>
        /// Members after Unknown are numbered implicitly, and UserTable is an alias of Table. View
        /// therefore takes 2 and each later member counts up by one. Inserting or reordering a
        /// member changes these numbers and every ParentId built from them.
        /// </summary>
        public enum ObjectType
        {
            Unknown = 0,
            Table,
            UserTable = Table,
            View,
            SystemTable,
            DefaultConstraint,
            ForeignKey,
            PrimaryKey,
            UniqueKey,
            CheckConstraint,
            SqlStoredProcedure,
            ExtendedStoredProcedure,
            SqlTrigger,
            Rule
        }

        /// <summary>
        /// Id, Type and CreationDate are readonly, but ModificationDate is a plain field that can
        /// be changed after construction. Table.Rename stamps a new date by building a fresh Table
        /// instead.
        /// </summary>
        public readonly int Id;
        public readonly ObjectType Type;
        public readonly DateTime CreationDate;
        public DateTime ModificationDate;

        /// <summary>
        /// Because UserTable shares Table's value, IsTable is true for an object created with
        /// either member.
        /// </summary>
        public bool IsTable => this.Type == ObjectType.Table;
        public bool IsView => this.Type == ObjectType.View;
        public bool IsSystemTable => this.Type == ObjectType.SystemTable;
        public bool IsUniqueConstraint => this.Type == ObjectType.UniqueKey;
        public bool IsPrimaryKey => this.Type == ObjectType.PrimaryKey;
        public bool IsDefaultConstraint => this.Type == ObjectType.DefaultConstraint;
        public bool IsForeignKey => this.Type == ObjectType.ForeignKey;

        public DbObject(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate
        ) : base(name, schemaName, parentId)
        {
            this.Id = id;
            this.Type = objectType;
            this.CreationDate = creationDate;
            this.ModificationDate = modificationDate;
        }
        /// <summary>
        /// Every derived type's DbObject-based constructor chains here to take over the name, id,
        /// type and dates of an already built object, and then checks Type itself.
        /// </summary>
        public DbObject(DbObject obj) : base(obj)
        {
            if (obj == null) throw new ArgumentNullException();
            this.Id = obj.Id;
            this.Type = obj.Type;
            this.CreationDate = obj.CreationDate;
            this.ModificationDate = obj.ModificationDate;
        }
        /// <summary>
        /// MemberwiseClone copies fields only one level deep, so array fields added in subclasses
        /// would be shared with the original. Table, KeyConstraint and ForeignKeyConstraint
        /// override this to copy their arrays; subclasses without an override, such as Trigger,
        /// share theirs.
        /// </summary>
        public virtual DbObject Clone()
        {
            return (DbObject)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Column contains all properties of MSSQL column.
    /// </summary>
    [Serializable]
    public sealed class Column
    {
        /// <summary>
        /// Length, precision and scale are nullable, so a column can leave unset the facets that
        /// its data type lacks.
        /// </summary>
        public readonly string Name;
        public readonly string DataType;
        public readonly int? Length;
        public readonly byte? NumericPrecision;
        public readonly int? NumericScale;
        public readonly bool IsNullable;
        public readonly string CollationName;

        /// <summary>
        /// This is the only mutable field. It starts true for every new Column, including one
        /// produced by Rename, which does not carry the source's value over.
        /// </summary>
        public bool IsInDatabase = true;

        public Column(string name, string dataType, int? length, byte? numericPrecision, int? numericScale, bool isNullable, string collationName)
        { 
            this.Name = name;
            this.DataType = dataType;
            this.Length = length;
            this.NumericPrecision = numericPrecision;
            this.NumericScale = numericScale;
            this.IsNullable = isNullable;
            this.CollationName = collationName;
        }

        /// <summary>
        /// Returns a new Column with every readonly property copied except the name, and leaves the
        /// original unchanged.
        /// </summary>
        public Column Rename(string newName)
        {
            return new Column(newName, this.DataType, this.Length, this.NumericPrecision, this.NumericScale, this.IsNullable, this.CollationName);
        }
    }

    /// <summary>
    /// Row contains all properties of MSSQL row.
    /// </summary>
    [Serializable]
    public sealed class Row
    {
        /// <summary>
        /// Always a fresh dictionary owned by this row, using the default case-sensitive comparer
        /// whatever the comparer of the dictionary passed in. The values themselves are the same
        /// object references as in the source.
        /// </summary>
        public Dictionary<string, object> Data;
        public int State;

        public Row(IDictionary<string, object> data, int state)
        {
            Data = new Dictionary<string, object>();
            State = state;

            // Copies the input entry by entry with Add, so later changes to the caller's
            // dictionary do not reach this row. A null data argument fails here as soon as the
            // loop starts.
            foreach (KeyValuePair<string, object> pair in data)
            {
                Data.Add(pair.Key, pair.Value);
            }
        }
    }
    /// <summary>
    /// Table represents a SQL table or a view.
    /// </summary>
    [Serializable]
    public sealed class Table : DbObject
    {
        /// <summary>
        /// The constructors replace null arrays and lists with empty ones, so after construction
        /// Columns, Constraints, Indexes, Triggers and Rows can be iterated without null checks.
        /// FulltextSearchIndex alone may stay null.
        /// </summary>
        public Column[] Columns;
        public Constraint[] Constraints;
        public Index[] Indexes;
        public FulltextSearchIndex FulltextSearchIndex;
        public Trigger[] Triggers;
        public List<Row> Rows;
        /// <summary>
        /// Never taken from a constructor argument, because both constructors start it empty. Clone
        /// and Rename therefore set it afterwards through an object initializer.
        /// </summary>
        public List<Row> DeletedRows;

        public bool IsInDatabase = true;


        public Table(DbObject obj, Column[] columns, Constraint[] constraints, Index[] indexes, FulltextSearchIndex fulltextIndex, Trigger[] triggers, List<Row> rows, bool isInDatabase)
            : base(obj)
        {
            // Admits only Table, View or SystemTable, and UserTable passes because it equals
            // Table. Any other type throws ArgumentException after the base copy constructor has
            // already run.
            if (obj.Type != ObjectType.Table && obj.Type != ObjectType.View && obj.Type != ObjectType.SystemTable) throw new ArgumentException("Object must be table or view.");
            this.Columns = (columns == null) ? new Column[0] : columns;
            this.Constraints = (constraints == null) ? new Constraint[0] : constraints;
            this.Indexes = (indexes == null) ? new Index[0] : indexes;
            this.FulltextSearchIndex = fulltextIndex;
            this.Triggers = (triggers == null) ? new Trigger[0] : triggers;
            this.Rows = (rows == null) ? new List<Row>() : rows;
            this.DeletedRows = new List<Row>();
            this.IsInDatabase = isInDatabase;

        }

        /// <summary>
        /// Follows the same rules as the DbObject-based constructor but builds the DbObject part
        /// from scalar values. Rename uses this overload so it can supply a new name and a new
        /// modification date.
        /// </summary>
        public Table(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate, Column[] columns, Constraint[] constraints, Index[] indexes, FulltextSearchIndex fulltextIndex, Trigger[] triggers, List<Row> rows, bool isInDatabase
        )
            : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            if (objectType != ObjectType.Table && objectType != ObjectType.View && objectType != ObjectType.SystemTable) throw new ArgumentException("Object must be table or view.");

            this.Columns = (columns == null) ? new Column[0] : columns;
            this.Constraints = (constraints == null) ? new Constraint[0] : constraints;
            this.Indexes = (indexes == null) ? new Index[0] : indexes;
            this.FulltextSearchIndex = fulltextIndex;
            this.Triggers = (triggers == null) ? new Trigger[0] : triggers;
            this.Rows = (rows == null) ? new List<Row>() : rows;
            this.DeletedRows = new List<Row>();
            this.IsInDatabase = isInDatabase;
        }
        /// <summary>
        /// Clones constraints and indexes one by one, so each KeyConstraint or ForeignKeyConstraint
        /// gets fresh column arrays through its override. Columns and triggers are only copied into
        /// new arrays that hold the same objects. The full-text index is cloned when present, and
        /// Rows becomes a new list of the same Row objects. DeletedRows is copied last because the
        /// constructor resets it to empty.
        /// </summary>
        public override DbObject Clone()
        {
            Constraint[] constraints = new Constraint[this.Constraints.Length];
            Index[] indexes = new Index[this.Indexes.Length];
            for (int i = 0; i < this.Constraints.Length; ++i) constraints[i] = (Constraint)(this.Constraints[i].Clone());
            for (int i = 0; i < this.Indexes.Length; ++i) indexes[i] = (Index)(this.Indexes[i].Clone());
            return new Table(this,
                             (Column[])this.Columns.Clone(),
                             constraints,
                             indexes,
                             this.FulltextSearchIndex == null ? null : this.FulltextSearchIndex.Clone(),
                             (Trigger[])this.Triggers.Clone(),
                             this.Rows.ToList(),
                             this.IsInDatabase) { DeletedRows = this.DeletedRows.ToList() };
        }
        /// <summary>
        /// Keeps Id, schema, type, ParentId and creation date, stamps ModificationDate with the
        /// current UTC time, and lets the DbName constructor derive a new FullName from newName.
        /// Unlike Clone, it copies the member arrays into new arrays without cloning their
        /// elements, so constraints and indexes are the same objects as in the original.
        /// </summary>
        public Table Rename(string newName)
        {
            return new Table(newName, this.Id, this.SchemaName, this.Type, this.ParentId, this.CreationDate, DateTime.UtcNow,
                             (Column[])this.Columns.Clone(),
                             (Constraint[])this.Constraints.Clone(),
                             (Index[])this.Indexes.Clone(),
                             this.FulltextSearchIndex != null ? this.FulltextSearchIndex.Clone() : null,
                             (Trigger[])this.Triggers.Clone(),
                             this.Rows.ToList(),
                             this.IsInDatabase) { DeletedRows = this.DeletedRows.ToList() };
        }
        /// <summary>
        /// Returns true at the first clustered entry found. It checks Indexes by type first, then
        /// any KeyConstraint flagged IsClusteredIndex. Example: no indexes and one KeyConstraint
        /// with IsClusteredIndex set gives true, while only nonclustered indexes plus a default
        /// constraint gives false.
        /// </summary>
        public bool ClusteredIndexExists()
        {
            foreach (Index item in this.Indexes)
            {
                if (item.Type == Index.IndexType.Clustered) return true;
            }
            foreach (Constraint item in this.Constraints)
            {
                if (item is KeyConstraint && ((KeyConstraint)item).IsClusteredIndex) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Constraint contains base properties of MSSQL constraint.
    /// </summary>
    [Serializable]
    public class Constraint : DbObject
    {
        /// <summary>
        /// Admits only UniqueKey, PrimaryKey, DefaultConstraint and ForeignKey, so CheckConstraint
        /// or any other type throws ArgumentException. Subclasses add their own narrower check on
        /// top of this one.
        /// </summary>
        public Constraint(DbObject obj)
            : base(obj)
        {
            if (obj.Type != ObjectType.UniqueKey && obj.Type != ObjectType.PrimaryKey && obj.Type != ObjectType.DefaultConstraint && obj.Type != ObjectType.ForeignKey) throw new ArgumentException("Object must be a constraint.");
        }

        public Constraint(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate
        )
            : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            if (objectType != ObjectType.UniqueKey && objectType != ObjectType.PrimaryKey && objectType != ObjectType.DefaultConstraint && objectType != ObjectType.ForeignKey) throw new ArgumentException("Object must be a constraint.");
        }
    }
    /// <summary>
    /// DefaultConstraint contains properties of MSSQL default-constraint.
    /// </summary>
    [Serializable]
    public sealed class DefaultConstraint : Constraint
    {
        /// <summary>
        /// Column holds the column's name as a string rather than a Column object, and the default
        /// expression is kept as text.
        /// </summary>
        public readonly string Column;
        public readonly string DefaultValueDefinition;
        public readonly bool IsUserDefinedName;

        public DefaultConstraint(DbObject obj, string column, string defaultValueDefinition, bool isUserDefinedName
        )
            : base(obj)
        {
            // Narrows the base check, which already admitted four constraint kinds, to default
            // constraints only.
            if (obj.Type != ObjectType.DefaultConstraint) throw new ArgumentException("Object must be a default constraint.");
            this.Column = column;
            this.DefaultValueDefinition = defaultValueDefinition;
            this.IsUserDefinedName = isUserDefinedName;
        }

        public DefaultConstraint(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate, string column, string defaultValueDefinition, bool isUserDefinedName
        )
            : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            if (objectType != ObjectType.DefaultConstraint) throw new ArgumentException("Object must be a default constraint.");
            this.Column = column;
            this.DefaultValueDefinition = defaultValueDefinition;
            this.IsUserDefinedName = isUserDefinedName;
        }
    }
    /// <summary>
    /// KeyConstraint contains properties of MSSQL primary-key/unique-key constraint.
    /// </summary>
    [Serializable]
    public sealed class KeyConstraint : Constraint
    {
        /// <summary>
        /// A null argument becomes an empty array, so Clone can always copy it.
        /// </summary>
        public readonly string[] Columns;
        public readonly bool IsClusteredIndex;

        public KeyConstraint(DbObject obj, string[] columns, bool isClusteredIndex
        ) : base(obj)
        {
            // The base check admits four kinds, and this one further rejects default and
            // foreign-key types.
            if (obj.Type != ObjectType.PrimaryKey && obj.Type != ObjectType.UniqueKey) throw new ArgumentException("Object must be primary-key or unique-key.");
            this.Columns = (columns == null) ? new string[0] : columns;
            this.IsClusteredIndex = isClusteredIndex;
        }

        public KeyConstraint(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate, string[] columns, bool isClusteredIndex
        ) : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            if (objectType != ObjectType.PrimaryKey && objectType != ObjectType.UniqueKey) throw new ArgumentException("Object must be primary-key or unique-key.");
            this.Columns = (columns == null) ? new string[0] : columns;
            this.IsClusteredIndex = isClusteredIndex;
        }
        /// <summary>
        /// Builds through the DbObject-based constructor with a copy of the Columns array, so
        /// replacing entries in the clone's array does not touch the original.
        /// </summary>
        public override DbObject Clone()
        {
            return new KeyConstraint(this, (string[])this.Columns.Clone(), this.IsClusteredIndex);
        }
    }
    /// <summary>
    /// ForeignKeyConstraint contains properties of MSSQL foreign-key constraint.
    /// </summary>
    [Serializable]
    public sealed class ForeignKeyConstraint : Constraint
    {
        /// <summary>
        /// Values are fixed explicitly from 0 to 3, so casting an int in that range gives the
        /// matching action, and an unset field reads as NoAction.
        /// </summary>
        public enum ReferenceAction
        {
            NoAction = 0,
            Cascade = 1,
            SetNull = 2,
            SetDefault = 3
        }

        public readonly ReferenceAction OnDelete;
        public readonly ReferenceAction OnUpdate;
        public readonly string[] Columns;
        public readonly string ReferencedTable;
        public readonly string ReferencedTableSchema;
        public readonly string[] ReferencedColumns;
        public readonly bool IsDisabled;
        public readonly bool IsUserDefinedName;

        /// <summary>
        /// onUpdate comes before onDelete in the parameters, although the fields are declared the
        /// other way round. Null column arrays become empty.
        /// </summary>
        public ForeignKeyConstraint(DbObject obj, string[] columns, string referencedTable, string referencedTableSchema, string[] referencedColumns, ReferenceAction onUpdate, ReferenceAction onDelete, bool isDisabled, bool isUserDefinedName
        )
            : base(obj)
        {
            if (obj.Type != ObjectType.ForeignKey) throw new ArgumentException("Object must be foreign-key.");
            this.Columns = (columns == null) ? new string[0] : columns;
            this.ReferencedTable = referencedTable;
            this.ReferencedTableSchema = referencedTableSchema;
            this.ReferencedColumns = (referencedColumns == null) ? new string[0] : referencedColumns;
            this.OnUpdate = onUpdate;
            this.OnDelete = onDelete;
            this.IsDisabled = isDisabled;
            this.IsUserDefinedName = isUserDefinedName;
        }

        /// <summary>
        /// Adds two optional parameters: isUserDefinedName defaults to true and isNotForReplication
        /// to false.
        /// </summary>
        public ForeignKeyConstraint(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate, string[] columns, string referencedTable, string referencedTableSchema, string[] referencedColumns, ReferenceAction onUpdate, ReferenceAction onDelete, bool isDisabled, bool isUserDefinedName = true, bool isNotForReplication = false
        )
            : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            if (objectType != ObjectType.ForeignKey) throw new ArgumentException("Object must be foreign-key.");
            this.Columns = (columns == null) ? new string[0] : columns;
            this.ReferencedTable = referencedTable;
            this.ReferencedTableSchema = referencedTableSchema;
            this.ReferencedColumns = (referencedColumns == null) ? new string[0] : referencedColumns;
            this.OnUpdate = onUpdate;
            this.OnDelete = onDelete;
            this.IsDisabled = isDisabled;
            this.IsUserDefinedName = isUserDefinedName;
            this.IsNotForReplication = isNotForReplication;
        }
        public readonly bool IsNotForReplication;
        public override DbObject Clone()
        {
            // Copies both column arrays, so the clone's arrays can be changed independently of the
            // original's.
            return new ForeignKeyConstraint(this, (string[])this.Columns.Clone(), this.ReferencedTable, this.ReferencedTableSchema, (string[])this.ReferencedColumns.Clone(), this.OnUpdate, this.OnDelete, this.IsDisabled, this.IsUserDefinedName);
        }
    }

    /// <summary>
    /// KeyColumn contains properties of an index key column.
    /// </summary>
    [Serializable]
    public sealed class KeyColumn
    {
        public readonly string Name;
        /// <summary>
        /// Uses the SortOrder enum from Microsoft.Data.SqlClient, whose members are Unspecified,
        /// Ascending and Descending.
        /// </summary>
        public readonly Microsoft.Data.SqlClient.SortOrder SortOrder;

        public KeyColumn(string name, Microsoft.Data.SqlClient.SortOrder sortOrder)
        {
            this.Name = name;
            this.SortOrder = sortOrder;
        }
        /// <summary>
        /// Returns a new key column that keeps the same sort order, leaving this one unchanged.
        /// </summary>
        public KeyColumn Rename(string newName)
        {
            return new KeyColumn(newName, this.SortOrder);
        }
    }
    /// <summary>
    /// Index contains properties of a MSSQL index.
    /// </summary>
    [Serializable]
    public sealed class Index
    {
        /// <summary>
        /// Heap is 0 and the members after it count up, with NonClustered an alias of Nonclustered.
        /// So XML is 3, Spatial 4, ClusteredColumnStore 5 and NonclusteredColumnStore 6, while
        /// Invalid is pinned apart at 255.
        /// </summary>
        public enum IndexType
        {
            Heap,
            Clustered,
            Nonclustered,
            NonClustered = Nonclustered,
            XML,
            Spatial,
            ClusteredColumnStore,
            NonclusteredColumnStore,
            Invalid = 255
        }

        /// <summary>
        /// ObjectId with IndexId forms the sort key of CompareObjectIdIndexId, and ObjectId with
        /// Name forms that of CompareObjectIdName.
        /// </summary>
        public readonly int ObjectId;
        public readonly int IndexId;
        public readonly string Name;
        public readonly IndexType Type;
        public readonly bool IsUnique;
        public readonly string FilterExpression;
        public readonly bool IsDisabled;
        public readonly KeyColumn[] Columns;
        public readonly string[] IncludedColumns;

        public Index(int objectId, int indexId, string name, IndexType type, bool isUnique, string filterExpression, bool isDisabled,
            KeyColumn[] columns, string[] includedColumns
        )
        {
            this.ObjectId = objectId;
            this.IndexId = indexId;
            this.Name = name;
            this.Type = type;
            this.IsUnique = isUnique;
            this.FilterExpression = filterExpression;
            this.IsDisabled = isDisabled;
            // Null arrays become empty here, which lets Clone call Clone on both arrays without
            // null checks.
            this.Columns = (columns == null) ? new KeyColumn[0] : columns;
            this.IncludedColumns = (includedColumns == null) ? new string[0] : includedColumns;
        }
        /// <summary>
        /// Makes new arrays that hold the same KeyColumn objects. KeyColumn has only readonly
        /// fields, so sharing them gives neither index a way to change the other's columns.
        /// </summary>
        public Index Clone()
        {
            return new Index(this.ObjectId, this.IndexId, this.Name, this.Type, this.IsUnique, this.FilterExpression, this.IsDisabled,
                (KeyColumn[])this.Columns.Clone(), (string[])this.IncludedColumns.Clone());
        }
        /// <summary>
        /// Keeps identity, type, uniqueness, filter and disabled flag but takes the given arrays as
        /// they are, without copying them. Passing null yields empty arrays through the
        /// constructor.
        /// </summary>
        public Index New(KeyColumn[] columns, string[] includedColumns)
        {
            return new Index(this.ObjectId, this.IndexId, this.Name, this.Type, this.IsUnique, this.FilterExpression, this.IsDisabled,
                columns, includedColumns);
        }
        /// <summary>
        /// Null sorts before any index. For example, (5,2) against (5,1) gives 1, and (4,9) against
        /// (5,1) gives -1. The signature fits Comparison&lt;Index&gt;, so it can be passed to
        /// List.Sort or Array.Sort.
        /// </summary>
        public static int CompareObjectIdIndexId(Index l, Index r)
        {
            if (l == null) return (r == null) ? 0 : -1;
            if (r == null) return 1;
            if (l.ObjectId != r.ObjectId) return (l.ObjectId < r.ObjectId) ? -1 : 1;
            if (l.IndexId != r.IndexId) return (l.IndexId < r.IndexId) ? -1 : 1;
            return 0;
        }
        /// <summary>
        /// Uses the same null and ObjectId rules but ignores IndexId and breaks ties on Name
        /// ignoring case, so "IX_A" and "ix_a" on one object compare as 0.
        /// </summary>
        public static int CompareObjectIdName(Index l, Index r)
        {
            if (l == null) return (r == null) ? 0 : -1;
            if (r == null) return 1;
            if (l.ObjectId != r.ObjectId) return (l.ObjectId < r.ObjectId) ? -1 : 1;
            return StringComparer.OrdinalIgnoreCase.Compare(l.Name, r.Name);
        }
    }
    /// <summary>
    /// Fulltext index column.
    /// </summary>
    [Serializable]
    public sealed class FulltextIndexColumn
    {
        public readonly string Name;
        public readonly string TypeColumnName;
        public readonly string Language;

        public FulltextIndexColumn(string name, string typeColumnName, string language)
        {
            this.Name = name;
            this.TypeColumnName = typeColumnName;
            this.Language = language;
        }
        /// <summary>
        /// Only the name changes; the type column and language carry over.
        /// </summary>
        public FulltextIndexColumn Rename(string newName)
        {
            return new FulltextIndexColumn(newName, this.TypeColumnName, this.Language);
        }
    }

    [Serializable]
    public sealed class FulltextSearchIndex
    {
        /// <summary>
        /// Values are explicit, and Unknown sits at 0, so a default-initialised field reads as
        /// Unknown; eCrawlType below follows the same rule.
        /// </summary>
        public enum eChangeTrackingState
        {
            Unknown = 0,
            Manual = 1,
            Auto = 2,
            Off = 3,
        }

        public enum eCrawlType
        {
            Unknown = 0,
            Full = 1,
            Incremental = 2,
            Update = 3,
            FullPaused = 4,
        }

        public readonly int ObjectId;
        public readonly int IndexId;
        public readonly string KeyIndexName;
        public readonly FulltextIndexColumn[] Columns;
        public readonly string StopList;
        public readonly string CatalogName;
        public readonly FulltextSearchIndex.eChangeTrackingState ChangeTrackingState;
        public readonly FulltextSearchIndex.eCrawlType CrawlType;
        public readonly bool IsEnabled;
        public readonly string ObjectName;
        /// <summary>
        /// objectName comes second in the parameter list although its field is declared last. A
        /// null column array becomes empty.
        /// </summary>
        public FulltextSearchIndex(int objectId, string objectName, int indexId, string keyIndexName, FulltextIndexColumn[] columns, string stopList, string catalogName, FulltextSearchIndex.eChangeTrackingState changeTrackingState, FulltextSearchIndex.eCrawlType crawlType, bool isEnabled)
        {
            this.ObjectId = objectId;
            this.ObjectName = objectName;
            this.IndexId = indexId;
            this.KeyIndexName = keyIndexName;
            this.Columns = (columns == null) ? new FulltextIndexColumn[0] : columns;
            this.StopList = stopList;
            this.CatalogName = catalogName;
            this.IsEnabled = isEnabled;
            this.ChangeTrackingState = changeTrackingState;
            this.CrawlType = crawlType;
        }
        /// <summary>
        /// Copies the column array into a new one that holds the same FulltextIndexColumn objects,
        /// whose fields are all readonly. Every other field is a value or a string copied as is.
        /// </summary>
        public FulltextSearchIndex Clone()
        {
            return new FulltextSearchIndex(this.ObjectId, this.ObjectName, this.IndexId, this.KeyIndexName, (FulltextIndexColumn[])this.Columns.Clone(), this.StopList, this.CatalogName, this.ChangeTrackingState, this.CrawlType, this.IsEnabled);
        }
    }

    /// <summary>
    /// Trigger contains properties of a MSSQL trigger.
    /// </summary>
    [Serializable]
    public sealed class Trigger : DbObject
    {
        public readonly string Definition;
        public readonly bool IsDisabled;
        public readonly bool IsInsteadOfTrigger;

        #region Trigger with Target Connection Strings Schema Support
        /// <summary>
        /// These fields are mutable and are not constructor parameters. Both constructors start
        /// them at null, an empty array and DmlOperation.None, so they can only be filled in after
        /// construction.
        /// </summary>
        public string ParentName;
        public string[] ReferencedObjectNames;
        public DmlOperation TriggerType;
        #endregion
        public Trigger(DbObject obj, string definition, bool isDisabled, bool isInsteadOfTrigger
        )
            : base(obj)
        {
            if (obj.Type != ObjectType.SqlTrigger) throw new ArgumentException("Object must be a default constraint.");
            this.Definition = definition;
            this.IsDisabled = isDisabled;
            this.IsInsteadOfTrigger = isInsteadOfTrigger;
            ParentName = null;
            ReferencedObjectNames = new string[0];
            TriggerType = DmlOperation.None;
        }

        public Trigger(string name, int id, string schemaName, ObjectType objectType, int parentId, DateTime creationDate, DateTime modificationDate, string definition, bool isDisabled, bool isInsteadOfTrigger
        )
            : base(name, id, schemaName, objectType, parentId, creationDate, modificationDate)
        {
            // Admits only SqlTrigger, and any other type throws ArgumentException.
            if (objectType != ObjectType.SqlTrigger) throw new ArgumentException("Object must be a default constraint.");
            this.Definition = definition;
            this.IsDisabled = isDisabled;
            this.IsInsteadOfTrigger = isInsteadOfTrigger;
            ParentName = null;
            ReferencedObjectNames = new string[0];
            TriggerType = DmlOperation.None;
        }
    }
    #endregion

    #region View Bindings
    /// <summary>
    /// All four fields are public and mutable. tableSchema comes last with a null default, so a
    /// three-argument call leaves the schema unset.
    /// </summary>
    public sealed class ViewColumnBinding
    {
        public string ViewColumn;
        public string TableSchema; 
        public string Table;
        public string TableColumn;

        public ViewColumnBinding(string viewColumn, string table, string tableColumn, string tableSchema = null)
        {
            this.ViewColumn = viewColumn;
            this.Table = table;
            this.TableColumn = tableColumn;
            this.TableSchema = tableSchema;
        }
    }
    #endregion

    #region Schema Update
    [Serializable]
    public sealed class DdlLog : DbName
    {
        public int Id;
        public DbObject.ObjectType ObjectType;
        public TableMember MemberType;
        public string MemberName;
        public DdlOperation Op;
        public string OldName;

        /// <summary>
        /// Passes 0 as ParentId, so all DdlLog instances tie on ParentId and CompareTo falls
        /// through to schema and table name. Unlike DbName's fields, the fields added here are all
        /// mutable.
        /// </summary>
        public DdlLog(int logId, string tableName, string schemaName, DbObject.ObjectType objectType, TableMember memberType, string memberName, DdlOperation op, string oldName
        )
            : base(tableName, schemaName, 0)
        {
            this.Id = logId;
            this.ObjectType = objectType;
            this.MemberType = memberType;
            this.MemberName = memberName;
            this.Op = op;
            this.OldName = oldName;
        }
    }

    [Serializable]
    public sealed class TableDdlLog : DbName
    {
        /// <summary>
        /// A single zero-length array shared as the starting OldNames of every TableDdlLog, so
        /// construction allocates no array for it.
        /// </summary>
        private static readonly KeyValuePair<int, string>[] EmptySet = new KeyValuePair<int, string>[0];

        /// <summary>
        /// Log is a struct with readonly fields, so copying a list of Logs copies the entries
        /// themselves and not references to them.
        /// </summary>
        [Serializable]
        public struct Log
        {
            public readonly int Id;
            public readonly TableMember Type;
            public readonly string Name;
            public readonly DdlOperation Op;

            public Log(int id, TableMember type, string name, DdlOperation op)
            {
                this.Id = id;
                this.Type = type;
                this.Name = name;
                this.Op = op;
            }
        }

        public readonly DbObject.ObjectType ObjectType;
        /// <summary>
        /// Holds pairs of log id and previous name, one for each Rename passed to AddLog. The field
        /// is reassigned with the result of ArrayUtility.Append on every rename.
        /// </summary>
        public KeyValuePair<int, string>[] OldNames;
        /// <summary>
        /// Holds every operation other than Rename that is passed to AddLog, added in call order by
        /// List.Add.
        /// </summary>
        public List<Log> Logs;

        public TableDdlLog(string tableName, string schemaName, DbObject.ObjectType objectType
        )
            : base(tableName, schemaName, 0)
        {
            this.ObjectType = objectType;
            this.OldNames = TableDdlLog.EmptySet;
            this.Logs = new List<TableDdlLog.Log>();
        }
        /// <summary>
        /// Copies OldNames into a new array and Logs into a new list of copied structs. Later
        /// AddLog calls on either instance therefore leave the other unchanged.
        /// </summary>
        public TableDdlLog Clone()
        {
            return new TableDdlLog(this.Name, this.SchemaName, this.ObjectType)
            {
                OldNames = (KeyValuePair<int, string>[])this.OldNames.Clone(),
                Logs = new List<TableDdlLog.Log>(this.Logs)
            };
        }
        /// <summary>
        /// Unlike Clone, shares the same Logs list and OldNames array with the original. A
        /// non-rename AddLog on either instance shows up in both, while a rename AddLog reassigns
        /// OldNames only on the instance it is called on. FullName is derived from the new name.
        /// </summary>
        public TableDdlLog Rename(string newTableName)
        {
            return new TableDdlLog(newTableName, this.SchemaName, this.ObjectType)
            {
                OldNames = this.OldNames,
                Logs = this.Logs
            };
        }
        /// <summary>
        /// Routes by op. A Rename records only (logId, oldName) and ignores memberType and
        /// memberName, while any other op records (logId, memberType, memberName, op) and ignores
        /// oldName. Example: AddLog(7, m, "Col", Rename, "OldCol") adds the pair (7, "OldCol") and
        /// leaves Logs unchanged.
        /// </summary>
        public void AddLog(int logId, TableMember memberType, string memberName, DdlOperation op, string oldName)
        {
            if (op == DdlOperation.Rename)
            {
                this.OldNames = ArrayUtility.Append(this.OldNames, new KeyValuePair<int, string>(logId, oldName));
            }
            else
            {
                this.Logs.Add(new TableDdlLog.Log(logId, memberType, memberName, op));
            }
        }
    }
    #endregion
    #region Db Exceptions

    /// <summary>
	/// SchemaDbException is derived from DbException so it can be caught by DbCommand.ExecuteReader() method.
	/// Make sure you call the base class constructors.
	/// </summary>
	[Serializable]
    public sealed class SchemaDbException : System.Data.Common.DbException
    {
        public SchemaDbException()
            : base()
        { }
        public SchemaDbException(string message)
            : base(message)
        { }
        /// <summary>
        /// This is the deserialization constructor used by the [Serializable] pattern for
        /// exceptions; it hands the stored state to DbException.
        /// </summary>
        public SchemaDbException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        public SchemaDbException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Passes error to DbException's (string, int) constructor, which keeps it as the
        /// exception's error code.
        /// </summary>
        public SchemaDbException(string message, int error)
            : base(message, error)
        { }
    }
    #endregion
}
