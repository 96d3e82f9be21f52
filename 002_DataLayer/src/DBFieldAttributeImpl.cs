/*
 * Reads DBFieldAttribute markers from a type's public fields and properties and fills missing DB
 * names and data types on the attributes before use. ProcessObjectType walks the members and hands
 * each marked one to an action. AddDBColumns turns the attributes into column definitions, and
 * SetInsertUpdateTableValues collects an object's member values keyed by DB name.
 */
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace DataLayer
{
	internal static class DBFieldAttributeImpl
	{
		/// <summary>
		/// Only fills gaps; an explicit DBName or data type is kept. A string member becomes
		/// CLUnicodeString with its length unchanged. An int member becomes CLNumber with Length 9
		/// when none was given, and any other type throws.
		/// </summary>
		internal static void SetTypeAndName(DBFieldAttribute a, string name, Type type)
		{
			//set the name
			if(null == a.DBName)
				a.DBName = name;

			//calculate type if unspecified
			if(a.DataTypeOrNull.HasValue == false)
			{
				if(type == typeof (string))
				{
					a.DataType = DBDataType.CLUnicodeString;
				}
				else if(type == typeof (int))
				{
					a.DataType = DBDataType.CLNumber;
					if (0 == a.Length)
						a.Length = 9;
				}
				else
				{
					throw new Exception(S._S("DBFieldAttribute: DB data type is not speficied for field {0} and could not be inferred from its type", null, new string[] { name }));
				}
			}
		}

		private static DBColumn ToDBColumn(DBFieldAttribute a)
		{
			// Only CLUnicodeString is checked for a missing length.
			if(a.DataType == DBDataType.CLUnicodeString && a.Length == 0)
				throw new Exception(S._S("DBFieldAttribute: field length is not specified for string field {0}", null, new string[] { a.DBName }));

			return DBDataTypeMetaData.DBFieldAttributeToDBColumn(a);
		}

		private static Expression<Func<Record, DataValue>> ToExpression(object o, MemberInfo mi)
		{
			// The parameter r is not used in the body; the value is read from the captured object
			// o and converted to DataValue.
			return Expression.Lambda<Func<Record, DataValue>>(Expression.Convert(Expression.MakeMemberAccess(Expression.Constant(o), mi), typeof(DataValue)), Expression.Parameter(typeof(Record), "r"));
		}

		private static Object GetFieldValue(Object o, MemberInfo mi)
		{
			Object obj;
			if (mi is FieldInfo)
				obj = ((FieldInfo) mi).GetValue(o);
			else if (mi is PropertyInfo)
				obj = ((PropertyInfo) mi).GetValue(o, new object[]{});
			else
				throw new Exception(S._S("DBFieldAttribute.GetFieldValue: unsupported member kind: {0}", null, new string[] { mi.GetType().ToString() }));

			// An enum value becomes its name. A List<int> of 1 and 2 becomes ["1","2"], with null
			// elements dropped by OfType. Strings are kept as they are, but a byte[] counts as a
			// collection.
			if (obj != null)
			{
				if (obj.GetType().IsEnum)
				{
					obj = obj.ToString();
				}
				else if (!obj.GetType().IsPrimitive && (!(obj is String)) && (obj is System.Collections.IEnumerable))
				{
					obj = JsonConvert.SerializeObject(((obj as System.Collections.IEnumerable)).OfType<object>().Select(v => v.ToString()).ToArray());
				}
			}

			return obj;
		}

		private static void ProcessObjectType(Type t, Action<DBFieldAttribute, MemberInfo> fieldAction)
		{
			// GetMembers returns public members only. Inherited attributes are included, and a
			// marked method or other member kind throws.
			foreach(MemberInfo mi in t.GetMembers())
			{
				foreach(DBFieldAttribute attr in mi.GetCustomAttributes(typeof(DBFieldAttribute), true))
				{
					if(mi.MemberType == MemberTypes.Field)
					{
						var fi = (FieldInfo) mi;
						SetTypeAndName(attr, fi.Name, fi.FieldType);
						fieldAction(attr, mi);
					}
					else if(mi.MemberType == MemberTypes.Property)
					{
						var pi = (PropertyInfo) mi;
						SetTypeAndName(attr, pi.Name, pi.PropertyType);
						fieldAction(attr, mi);
					}
					else
					{
						throw new Exception(S._S("DBFieldAttribute is not supported for {0} members yet", null, new string[] { mi.MemberType.ToString() }));
					}
				}
			}
		}

		internal static void AddDBColumns(List<DBColumn> columns, Type t)
		{
			ProcessObjectType(t, (DBFieldAttribute a, MemberInfo mi) => columns.Add(ToDBColumn(a)));
		}

		internal static void SetInsertUpdateTableValues(Dictionary<string, Object> values, Object o)
		{
			Type t = o.GetType();
			// A later member with the same DBName overwrites the earlier value.
			ProcessObjectType(t, (DBFieldAttribute a, MemberInfo mi) => values[a.DBName] = GetFieldValue(o, mi));
		}
	}
}
