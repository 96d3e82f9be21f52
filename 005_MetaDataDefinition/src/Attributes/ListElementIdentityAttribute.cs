/*
 * Marks a static method. FindMethodInfo returns the first static method carrying the mark, public
 * or not, from the type or from the inherited methods that FlattenHierarchy exposes. It returns
 * null when the type is null or no method carries the mark.
 */
using System;
using System.Linq;
using System.Reflection;

namespace MetaDataDefinition.Attributes
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public class ListElementIdentityAttribute : Attribute
	{
		public static MethodInfo FindMethodInfo(Type type)
		{
			if (type == null)
				return null;

			return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy)
				.FirstOrDefault(m => m.GetCustomAttributes(typeof(ListElementIdentityAttribute), true).Length != 0);
		}
	}
}
