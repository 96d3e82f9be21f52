/*
 * Marks a class, field or property as pointing at a named member of another type; AllowMultiple
 * lets one target carry several references, and Inherited passes them to derived classes.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class ReferencesAttribute : Attribute
	{
		public ReferencesAttribute(Type referencedType, string memberName)
		{
			ReferencedType = referencedType;
			MemberName = memberName;
		}

		public Type ReferencedType { get; }
		public string MemberName { get; }
	}
}
