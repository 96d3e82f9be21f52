/*
 * Models one table column for generating SQL Server column definitions and for comparing columns.
 * A base DBColumn holds name, data type and nullability, and subclasses add a length (text),
 * precision and scale (number) or an IDENTITY clause. The From* methods fill a column from schema
 * data, field attributes or field metadata, and each subclass runs its base version before reading
 * its own values. The DataType setter checks every assignment against the column class that
 * DBDataTypeMetaData maps the type to, so a column's class and data type stay consistent.
 */
using System;
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class DBColumn : System.ICloneable
    {
        public String Name;

        /// <summary>
        /// Assigned directly, so this initial CLInteger skips the setter's class check.
        /// </summary>
        protected DBDataType m_DataType  = DBDataType.CLInteger;

        public DBDataType DataType
        {
            get => m_DataType;
            set
            {
                // Passes when the mapped column class is this object's class or a base of it. A
                // DBColumnText may take CLInteger, which maps to DBColumn, but a plain DBColumn
                // may not take CLString, which maps to DBColumnText.
                if ( DBDataTypeMetaData.IsCorrectDBDataType(GetType(), value) == false )
                    throw new ApplicationException( String.Format( S._S( "CheckDataType: incorrect DBDataType {0} for class {1}.", value, GetType().FullName ) ) );

                m_DataType = value;
            } 
        }

        public Boolean Nullable = true;

        /// <summary>
        /// Only the three listed classes are recognised, and any other type yields a plain
        /// DBColumn. SqlServerAutoincrementColumn is rejected because its only constructor needs a
        /// name.
        /// </summary>
        public static DBColumn CreateInstance( Type derivedType )
        {
            if(derivedType == typeof( DBColumnText ))
            {
                return new DBColumnText();
            }

            if(derivedType == typeof( DBColumnNumber ))
            {
                return new DBColumnNumber();
            }

            if(derivedType == typeof( SqlServerAutoincrementColumn ))
            {
                throw new Exception("Factory method does not support SqlServerAutoincrementColumn.");
            }

            return new DBColumn();
        }

        /// <summary>
        /// A subclass without its own override, such as SqlServerAutoincrementColumn, gets back a
        /// plain DBColumn holding only the three base fields.
        /// </summary>
        public virtual object Clone()
        {
            var dbColumn = new DBColumn();
            FillClone( dbColumn );
            return dbColumn;
        }

        protected void FillClone( DBColumn clone )
        {
            clone.DataType = DataType;
            clone.Name     = Name;
            clone.Nullable = Nullable;
        }
        
        /// <summary>
        /// A DBColumnText named Title with CLUnicodeString, Length 50 and Nullable false gives
        /// "Title nvarchar(50) not null". An SqlServerAutoincrementColumn named Id gives "Id bigint
        /// IDENTITY(1, 1) not null".
        /// </summary>
        public String GetDefinition()
        {
            String str = Name + " " + DBDataTypeMetaData.DBDataTypeToSqlType( DataType );
            str += GetPrecisionDefinition();

            String specific_attributes = GetSpecificAttributes();
            if(String.IsNullOrEmpty( specific_attributes ) == false)
            {
                str = str + " " + specific_attributes;
            }

            if (Nullable)
            {
                str += " null";
            }
            else
            {
                str += " not null";
            }

            return str;
        }

		public String GetSqlDataType()
		{
			return string.Format("{0}{1}", DBDataTypeMetaData.DBDataTypeToSqlType(DataType),
				this.GetPrecisionDefinition());
		}

        /// <summary>
        /// Always ends in " null" and leaves out specific attributes, so no IDENTITY clause appears
        /// here.
        /// </summary>
        public String GetDefinitionForUserDataType()
        {
            return string.Format("{0} {1}{2} null", Name, DBDataTypeMetaData.DBDataTypeToSqlType(DataType), this.GetPrecisionDefinition());
        }

        public virtual String GetDefault()
        {
            return null;
        }

        protected virtual String GetPrecisionDefinition()
        {
            return "";
        }

        protected virtual String GetSpecificAttributes()
        {
            return "";
        }

        /// <summary>
        /// Only these three are grouped, and all three map to the SQL type datetime.
        /// </summary>
        private static bool IsDateOrTypeType( DBDataType type )
        {
            return type == DBDataType.CLDate || type == DBDataType.CLDateTime || type == DBDataType.CLTime;
        }
		
        /// <summary>
        /// Names compare ordinally, ignoring case, and nullability must match. The data types must
        /// be equal, except that any two grouped date types also match: CLDate against CLTime, with
        /// the same name and nullability, returns true.
        /// </summary>
        public virtual bool IsEqual( DBColumn other )
        {
            if ( other == null || !string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) || Nullable != other.Nullable )
                return false;

            if ( DataType == other.DataType )
                return true;


            return IsDateOrTypeType( DataType ) && IsDateOrTypeType( other.DataType );
        }

        /// <summary>
        /// The SQL type and length pick the data type, so ("nvarchar", -1) becomes CLUnicodeText.
        /// The setter then checks that type against this instance's class, so the instance should
        /// come from the same lookup, as SchemaColumnInfoToDBColumn does.
        /// </summary>
        public virtual void FromSchemaData(SchemaColumnInfo s)
        {
            DataType = DBDataTypeMetaData.SqlTypeToDBDataType( s.sqlType, s.length);
            Name = s.name;
            Nullable = s.nullable;
        }

        public virtual void FromDBFieldAttribute(DBFieldAttribute d)
        {
            DataType = d.DataType;
            Name = d.DBName;
            Nullable = d.Nullable;
        }

        /// <summary>
        /// Password fields are stored as plain CLString. Other kinds go through ColumnDataType,
        /// which keeps column types as they are and maps field kinds such as Flag to CLBoolean.
        /// </summary>
        public virtual void FromFieldMetaData(IFieldMetaData f)
        {
            if (f.DataType == DBDataType.CLPassword)
            {
                DataType = DBDataType.CLString;
            }
            else
            {
                DataType = DBDataTypeMetaData.ColumnDataType(f.DataType);
            }

            Name = f.FieldName;
            Nullable = f.Nullable;
        }
    }

    public class DBColumnText : DBColumn
    {
        public Int32 Length;
        public String Default;

        public DBColumnText()
        {
            DataType = DBDataType.CLUnicodeString;
        }

        public override object Clone()
        {
            var columnText = new DBColumnText();
            FillClone( columnText );
            return columnText;
        }

        /// <summary>
        /// An overload, not an override, chosen in Clone because the argument is a DBColumnText. It
        /// copies the base fields first, then Length and Default.
        /// </summary>
        protected void FillClone( DBColumnText clone )
        {
            base.FillClone( clone );
            clone.Length = Length;
            clone.Default = Default;
        }

        protected override String GetPrecisionDefinition()
        {
            // CLText and CLUnicodeText already map to varchar(max) and nvarchar(max), so they get
            // no suffix. Length 255 gives "(255)", Length -1 gives "(MAX)" and Length 0 gives "".
            if(Length == 0 || DataType == DBDataType.CLText || DataType == DBDataType.CLUnicodeText)
            {
                return "";
            }
			else if(Length < 0)
			{
				return "(MAX)";
			}
            else
            {
                return "(" + Length.ToString() + ")";
            }
        }

        public override String GetDefault()
        {
            return Default;
        }

        /// <summary>
        /// Stricter than IsEqual: obj must itself be a DBColumnText, and lengths must match exactly
        /// even for the max text types.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(base.IsEqual( obj as DBColumn ) == false)
            {
                return false;
            }

            DBColumnText columnText = obj as DBColumnText;
            if(columnText == null)
            {
                return false;
            }

            return Length == columnText.Length;
        }
        
        public override void FromSchemaData( SchemaColumnInfo s )
        {
            base.FromSchemaData( s );

            // A missing length throws instead of leaving Length at 0. For a password field,
            // FromFieldMetaData below takes the length from PasswordField, not from the metadata.
            if (s.length.HasValue)
                Length = s.length.Value;
            else
                throw new ApplicationException(S._S("Incorrect scheme: SchemaColumnInfo::width"));
        }

        public override void FromDBFieldAttribute( DBFieldAttribute d )
        {
            base.FromDBFieldAttribute( d );
            Length = d.Length;
        }

        public override void FromFieldMetaData(IFieldMetaData f)
        {
            base.FromFieldMetaData(f);
            if (f.DataType == DBDataType.CLPassword)
                Length = PasswordField.GetDataLength();
            else
                Length = f.Length;
        }

        /// <summary>
        /// Two CLUnicodeText columns with lengths -1 and 0 count as equal here. Once the base check
        /// passes, other must be a DBColumnText, or the cast throws.
        /// </summary>
        public override bool IsEqual( DBColumn other )
        {
            if ( !base.IsEqual( other ) )
                return false;

            // for now, we use nvarchar(max) (equavalent to non-length varchar) and varchar(max) so we need to allow those interchangeable
            return Length == ((DBColumnText)other).Length || DataType == DBDataType.CLText || DataType == DBDataType.CLUnicodeText;
        }
    }

    public class DBColumnNumber : DBColumn
    {
        public Int32 Precision;
        public Int32 Scale;

        public DBColumnNumber()
        {
            DataType = DBDataType.CLNumber;
        }

        public override object Clone()
        {
            var columnNumber = new DBColumnNumber();
            FillClone( columnNumber );
            return columnNumber;
        }

        protected void FillClone( DBColumnNumber clone )
        {
            base.FillClone( clone );
            clone.Precision       = Precision;
            clone.Scale           = Scale;
        }

        /// <summary>
        /// Precision 18 and Scale 2 give "(18, 2)", Precision 10 and Scale 0 give "(10)", and
        /// Precision 0 gives no suffix at all.
        /// </summary>
        protected override String GetPrecisionDefinition()
        {
            if(Precision == 0)
            {
                return "";
            }
            else
            {
                String str = "(" + Precision.ToString();

                if(Scale > 0)
                {
                    str = str + ", " + Scale.ToString();
                }

                str = str + ")";

                return str;
            }
        }

        public override bool Equals(object obj)
        {
            if(base.IsEqual( obj as DBColumn ) == false)
            {
                return false;
            }

            DBColumnNumber columnNumber = obj as DBColumnNumber;
            if(columnNumber == null)
            {
                return false;
            }

            return (Precision == columnNumber.Precision) && ( Scale == columnNumber.Scale);
        }

        /// <summary>
        /// The base fields are set first, and then a missing precision or scale throws.
        /// </summary>
        public override void FromSchemaData( SchemaColumnInfo s )
        {
            base.FromSchemaData( s );

            if (s.precision.HasValue)
                Precision = s.precision.Value;
            else
                throw new ApplicationException(S._S("Incorrect scheme: SchemaColumnInfo::precision"));

            if (s.scale.HasValue)
                Scale = s.scale.Value;
            else
                throw new ApplicationException(S._S("Incorrect scheme: SchemaColumnInfo::scale"));
        }

        /// <summary>
        /// The attribute's Length becomes the precision, so an int member given Length 9 by
        /// SetTypeAndName becomes decimal(9).
        /// </summary>
        public override void FromDBFieldAttribute( DBFieldAttribute d )
        {
            base.FromDBFieldAttribute( d );
            Precision = d.Length;
            Scale = d.Scale;
        }

        public override void FromFieldMetaData( IFieldMetaData f )
        {
            base.FromFieldMetaData( f );
            Precision = f.Length;
            Scale = f.Scale;
        }

        /// <summary>
        /// Casts other directly, so other must be a DBColumnNumber once the base check passes.
        /// </summary>
        public override bool IsEqual( DBColumn other )
        {
            return base.IsEqual( other ) && Precision == ((DBColumnNumber) other).Precision && Scale == ((DBColumnNumber) other).Scale;
        }
    }

	/// <summary>
	/// A non-null bigint column whose GetSpecificAttributes adds IDENTITY(1, 1), with seed 1 and
	/// increment 1.
	/// </summary>
	public class SqlServerAutoincrementColumn : DBColumn
	{
		public SqlServerAutoincrementColumn(string name)
		{
			Name = name;
			DataType = DBDataType.SQLAutoincrement;
			Nullable = false;
		}

		protected override string GetSpecificAttributes()
		{
			return "IDENTITY(1, 1)";
		}
	}
}
