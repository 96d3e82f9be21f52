/*
 * Extension methods on DBDataType: the type tests forward to DBDataTypeConversion, and
 * DBTypeToCLRType maps a type to the CLR type used for its values.
 */
using System;
using DataLayer;

namespace MetaDataDefinition
{
	public static class DBDataTypeExtensions
	{
		public static bool IsStringType(this DBDataType type)
		{
			return DBDataTypeConversion.IsStringType(type);
		}

		public static bool IsBinaryType(this DBDataType type)
		{
			return DBDataTypeConversion.IsBinaryType(type);
		}

		/// <summary>
		/// A type counts as full-text indexable when it is a string type or a binary type.
		/// </summary>
		public static bool IsFTSIndexType(this DBDataType type)
		{
			return DBDataTypeConversion.IsStringType(type) || DBDataTypeConversion.IsBinaryType(type);
		}

		public static Type DBTypeToCLRType(this DBDataType type)
		{
			// Switches on the base data type rather than on the type itself; every base type
			// without a case maps to string.
			switch (DBDataTypeConversion.GetBaseDataType(type))
			{
				case DBDataType.Decimal:
					return typeof(decimal);
				case DBDataType.Integer:
					return typeof(int);
				case DBDataType.Boolean:
					return typeof(bool);
				case DBDataType.DateTime:
				case DBDataType.Date:
					return typeof(DateTime);
				case DBDataType.Guid:
					return typeof(Guid);
				case DBDataType.Binary:
					return typeof(byte[]);
				default:
					return typeof(string);
			}
		}
	}
}
