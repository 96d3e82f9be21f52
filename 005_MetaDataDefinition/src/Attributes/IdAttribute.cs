/*
 * Marks the id members of a type. GetIdMembers uses reflection to find the public and non-public
 * instance properties and fields that carry the attribute, checking inherited attributes too; a
 * null type throws. The other two helpers return those members' names or wrap each member in an
 * IdMemberInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SaaS.Shared;

namespace MetaDataDefinition.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class IdAttribute : Attribute
	{
		public static List<MemberInfo> GetIdMembers(Type type)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			// Private members declared in base classes are not returned by GetMembers, so an Id
			// mark on one of them is not found.
			return type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.Where(m => (m is PropertyInfo || m is FieldInfo) && m.GetCustomAttributes(typeof(IdAttribute), true).Length != 0)
				.ToList();
		}

		public static List<string> GetIdField(Type type)
		{
			return GetIdMembers(type).Select(m => m.Name).ToList();
		}

		public static List<IdMemberInfo> GetIdMemberInfo(Type type)
		{
			return GetIdMembers(type).Select(m => new IdMemberInfo { mi = m }).ToList();
		}
	}
}
