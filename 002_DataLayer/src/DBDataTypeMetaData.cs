/*
 * Maps between DBDataType values, SQL Server type names and the DBColumn class that holds each
 * type, all from one static table. Two lookups are built from the table, one keyed by SQL type and
 * one by DBDataType, and where rows share a key the earlier row wins. A lookup by DBDataType falls
 * back to a field kind's column type, and a lookup by SQL type turns a length of -1 into the (max)
 * form. The factory methods create the mapped column class and fill it through that column's From*
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	/// <summary>
	/// One table row. columnType defaults to DBColumn, so rows that name no class accept a plain
	/// DBColumn or any subclass.
	/// </summary>
	public class DataTypeInfo
	{
		public DBDataType dataType; 
		public string     sqlType;  
		public Type       columnType = typeof( DBColumn ); 
	}
	
	public static class DBDataTypeMetaData
	{
		/* map from sql type to DataTypeInfo */
		static private Dictionary<string, DataTypeInfo> SqlTypeDictionary { get { return _sqlTypeDictionary;}}

		/* map from DBDataType to DataTypeInfo */
		static private Dictionary<DBDataType, DataTypeInfo> DbTypeDictionary { get {return _dbTypeDictionary;}}

		/// <summary>
		/// Row order matters because the first row for a key wins. CLNumber maps to decimal, not
		/// numeric. varchar reads back as CLString and nvarchar(max) as CLUnicodeText. datetime
		/// reads back as CLDate, so CLTime becomes CLDate on a round trip.
		/// </summary>
		static private DataTypeInfo[] _arrDataTypeInfo =
		{
			new DataTypeInfo(){dataType = DBDataType.CLString,            sqlType = "varchar",         columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLUnicodeString,     sqlType = "nvarchar",        columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLText,              sqlType = "varchar(max)",    columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLUnicodeText,       sqlType = "nvarchar(max)",   columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.SQLText,             sqlType = "text"}, 
			new DataTypeInfo(){dataType = DBDataType.SQLUnicodeText,      sqlType = "ntext"}, 
			new DataTypeInfo(){dataType = DBDataType.CLFixedString,       sqlType = "char",            columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLFixedUnicodeString,sqlType = "nchar",           columnType = typeof( DBColumnText ) },
			new DataTypeInfo(){dataType = DBDataType.CLNumber,            sqlType = "decimal",         columnType = typeof( DBColumnNumber ) },
			new DataTypeInfo(){dataType = DBDataType.CLNumber,            sqlType = "numeric",         columnType = typeof( DBColumnNumber ) },
			new DataTypeInfo(){dataType = DBDataType.CLBoolean,           sqlType = "bit"}, 
			new DataTypeInfo(){dataType = DBDataType.CLTinyInt,           sqlType = "tinyint"}, 
			new DataTypeInfo(){dataType = DBDataType.CLSmallInt,          sqlType = "smallint"},
			new DataTypeInfo(){dataType = DBDataType.CLInteger,           sqlType = "int"},
			new DataTypeInfo(){dataType = DBDataType.SQLAutoincrement,    sqlType = "bigint"},
			new DataTypeInfo(){dataType = DBDataType.CLDate,              sqlType = "datetime"},
			new DataTypeInfo(){dataType = DBDataType.CLTime,              sqlType = "datetime"},
			new DataTypeInfo(){dataType = DBDataType.CLDateTime,          sqlType = "datetime"}, 
			new DataTypeInfo(){dataType = DBDataType.CLBlob,              sqlType = "varbinary",       columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLLongBlob,          sqlType = "varbinary(max)"}, 
			new DataTypeInfo(){dataType = DBDataType.SQLBlob,             sqlType = "image"}, 
			new DataTypeInfo(){dataType = DBDataType.CLPassword,          sqlType = "varchar",         columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLReverseString,     sqlType = "varchar",         columnType = typeof( DBColumnText )},
			new DataTypeInfo(){dataType = DBDataType.CLReverseStringLike, sqlType = "varchar(max)"}, 
			new DataTypeInfo(){dataType = DBDataType.CLSubstringStringLike, sqlType = "varchar(max)"},
			new DataTypeInfo(){dataType = DBDataType.CLGuid,              sqlType = "uniqueidentifier"},
			new DataTypeInfo(){dataType = DBDataType.CLDateTimeUtc,       sqlType = "datetime"},
			new DataTypeInfo(){dataType = DBDataType.CLDateUtc,           sqlType = "datetime"},
			new DataTypeInfo(){dataType = DBDataType.CLMoney,				sqlType = "money" },
			new DataTypeInfo(){dataType = DBDataType.CLJSONUnicodeText,  sqlType = "nvarchar(max)" }

		};

		/// <summary>
		/// Static initializers run in textual order, so _arrDataTypeInfo must stay declared above
		/// these two fields. Keys use the default string comparer, so "VARCHAR" does not match
		/// "varchar".
		/// </summary>
		static private ReadOnlyDictionary<string, DataTypeInfo> _sqlTypeDictionary =
			new ReadOnlyDictionary<string, DataTypeInfo>( _arrDataTypeInfo.GroupBy( kv=> kv.sqlType  ).ToDictionary( g=> g.Key, g=> g.First() )) ;

		static private ReadOnlyDictionary<DBDataType, DataTypeInfo> _dbTypeDictionary =
			new ReadOnlyDictionary<DBDataType, DataTypeInfo>( _arrDataTypeInfo.GroupBy( kv=> kv.dataType  ).ToDictionary( k=> k.Key, k=> k.First() ) );

		/// <summary>
		/// A type missing from the table is looked up by its column type, so Flag finds the
		/// CLBoolean row. SQL type names and setter checks therefore also work for field kinds.
		/// </summary>
		static private DataTypeInfo GetDataTypeInfo(DBDataType dbType)
		{
			DataTypeInfo dataTypeInfo;
			if(DbTypeDictionary.TryGetValue(dbType, out dataTypeInfo))
				return dataTypeInfo;

			// a business object field's data type (Text, Integer, DateTime, UniqueIdentifier, Flag ...) is stored as the
			// column type of its kind
			if(DbTypeDictionary.TryGetValue(FieldColumnType(dbType), out dataTypeInfo))
				return dataTypeInfo;

			throw new ApplicationException(S._S("DBDataTypeMetaData.GetDataTypeInfo: unexpected data type: {0}", dbType));
		}

		/// <summary>The column type that a data type is stored as (a field kind's column type; a column type itself).</summary>
		public static DBDataType ColumnDataType(DBDataType dbType) => DbTypeDictionary.ContainsKey(dbType) ? dbType : FieldColumnType(dbType);

		/// <summary>
		/// Flag, Money and Currency are matched before the base type is asked for. Unlisted base
		/// types fall to CLUnicodeString, and every value returned here has a row in the table.
		/// </summary>
		static private DBDataType FieldColumnType(DBDataType dbType)
		{
			if (dbType == DBDataType.Flag)
				return DBDataType.CLBoolean;
			if (dbType == DBDataType.Money || dbType == DBDataType.Currency)
				return DBDataType.CLMoney;
			switch (DBDataTypeConversion.GetBaseDataType(dbType))
			{
				case DBDataType.Decimal:
					return DBDataType.CLNumber;
				case DBDataType.Integer:
					return DBDataType.CLInteger;
				case DBDataType.Boolean:
					return DBDataType.CLBoolean;
				case DBDataType.DateTime:
				case DBDataType.Date:
					return DBDataType.CLDateTime;
				case DBDataType.Guid:
					return DBDataType.CLGuid;
				case DBDataType.Binary:
					return DBDataType.CLLongBlob;
				default:
					return DBDataType.CLUnicodeString;
			}
		}

		static private DataTypeInfo GetDataTypeInfo(string sqlType)
		{
			DataTypeInfo dataTypeInfo;
			if(SqlTypeDictionary.TryGetValue(sqlType, out dataTypeInfo))
				return dataTypeInfo;

			throw new ApplicationException(S._S("DBDataTypeMetaData.GetDataTypeInfo: unexpected SQL data type: {0}", sqlType));
		}

		/// <summary>
		/// Only varchar, nvarchar and varbinary gain (max) on -1. ("varbinary", -1) finds
		/// CLLongBlob, ("varbinary", 100) finds CLBlob, and ("int", -1) is looked up as int.
		/// </summary>
		static private DataTypeInfo GetDataTypeInfo(string sqlType, int? length)
		{
			// Handle the max length by using the (max) type from the data type definitions
			if (length.HasValue)
			{
				if (length.Value == -1)
				{
					if (sqlType == "varchar" || sqlType == "nvarchar" || sqlType == "varbinary")
					{
						sqlType += "(max)";
					}
				}
			}

			DataTypeInfo dataTypeInfo;
			if (SqlTypeDictionary.TryGetValue(sqlType, out dataTypeInfo))
				return dataTypeInfo;

			throw new ApplicationException(S._S("DBDataTypeMetaData.GetDataTypeInfo: unexpected SQL data type: {0}", sqlType));
		}
		
		/// <summary>
		/// Creates the mapped class but sets no values; callers such as DBFieldAttributeToDBColumn
		/// fill it afterwards.
		/// </summary>
		public static DBColumn DBColumnForType( DBDataType t )
		{
			return DBColumn.CreateInstance(GetDataTypeInfo(t).columnType);
		}

		/// <summary>
		/// Most rows map to DBColumn, so every subclass accepts those types, while a plain DBColumn
		/// rejects types mapped to DBColumnText or DBColumnNumber.
		/// </summary>
		public static bool IsCorrectDBDataType(Type t, DBDataType dbType)
		{
			var typeProperties = GetDataTypeInfo(dbType);
			return t == typeProperties.columnType || t.IsSubclassOf( typeProperties.columnType );
		}
		
		/// <summary>
		/// Returns the bare SQL name; the column's GetPrecisionDefinition adds any length or
		/// precision.
		/// </summary>
		public static string DBDataTypeToSqlType( DBDataType t )
		{
			return GetDataTypeInfo(t).sqlType;
		}

		public static DBDataType SqlTypeToDBDataType( string sqlType, int? length )
		{
			return GetDataTypeInfo(sqlType, length).dataType;
		}

		public static DBColumn DBFieldAttributeToDBColumn( DBFieldAttribute d )
		{
			var dbColumn = DBColumnForType( d.DataType );
			dbColumn.FromDBFieldAttribute(d);
			return dbColumn;
		}

		/// <summary>
		/// The class comes from the same SQL type and length that FromSchemaData converts, so for
		/// the table's rows the data type it sets passes the class check.
		/// </summary>
		public static DBColumn SchemaColumnInfoToDBColumn( SchemaColumnInfo s )
		{
			var dbColumn = DBColumn.CreateInstance(GetDataTypeInfo(s.sqlType, s.length).columnType);
			dbColumn.FromSchemaData( s );
			return dbColumn;
		}

		public static DBColumn FieldMetaDataToDBColumn( IFieldMetaData f )
		{
			if ( f.Stored == false )
				throw new ApplicationException( S._S( "FieldMetaDataToDBColumn: field is not stored" ) );

			// For CLPassword this creates a DBColumnText, which FromFieldMetaData then switches to
			// CLString.
			var dbColumn = DBColumnForType( f.DataType );
			dbColumn.FromFieldMetaData(f);
			return dbColumn;
		}

	}


	public static class DBUdtMetaData
    {
        static readonly string Prefix = "frs_udt_tv_";
        /// <summary>
        /// Appends a type keyword to Prefix: typeof(int) gives "frs_udt_tv_Int32" and typeof(byte)
        /// gives "frs_udt_tv_UInt8". An enum uses its underlying type's code, so an int-based enum
        /// also gives Int32. Boolean, nullable value types and other unlisted types get no keyword
        /// and throw.
        /// </summary>
        public static string GetUdtTableName( Type type )
        {
            if(type == null)
            {
                throw new ArgumentException(S._S("Type is null"));
            }

            string prefix = null;

            switch(Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                    prefix = "UInt8";
                    break;
                case TypeCode.Int16:
                    prefix = "Int16";
                    break;

                case TypeCode.Int32:
                    prefix = "Int32";
                    break;

                case TypeCode.Int64:
                    prefix = "Int64";
                    break;

                case TypeCode.Decimal:
                    prefix = "Decimal";
                    break;

                case TypeCode.DateTime:
                    prefix = "DateTime";
                    break;

                case TypeCode.String:
                    prefix = "String";
                    break;

                // Within Object, only Guid and byte[] are accepted; other classes leave the
                // keyword null.
                case TypeCode.Object:
                    if(type == typeof( Guid ))
                    {
                        prefix = "Guid";
                    }
                    else if(type == typeof( byte[] ))
                    {
                        prefix = "Bytes";
                    }

                    break;
            }

            if(prefix == null)
            {
                throw new ArgumentException(S._S($"Invalid type {type.Name} is passed."));
            }

            return Prefix + prefix;
        }
    }
}
