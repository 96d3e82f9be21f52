/*
 * Attribute giving a property or field its database column settings. Nullable starts as true, and
 * the data type is kept nullable so that callers can tell an unset type from one set to the
 * default.
 */
using System;

namespace MetaDataDefinition.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class DBFieldAttribute : Attribute
	{
		/// <summary>
		/// Null until the DataType setter runs; until then DataType reads default(DBDataType) and
		/// DataTypeOrNull reads null.
		/// </summary>
		private DBDataType? _dataType;

		public DBFieldAttribute()
		{
		}

		public DBFieldAttribute(string dbName)
		{
			DBName = dbName;
		}

		public string DBName { get; set; }

		public DBDataType DataType
		{
			get { return _dataType.GetValueOrDefault(); }
			set { _dataType = value; }
		}

		public DBDataType? DataTypeOrNull
		{
			get { return _dataType; }
		}

		public int Length { get; set; }

		public int Scale { get; set; }

		public bool Nullable { get; set; } = true;
	}
}
