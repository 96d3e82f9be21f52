/*
 * Marker attribute without data, for a property or field, allowed once per member.
 */
using System;

namespace MetaDataDefinition.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class JsonLiteralAttribute : Attribute
	{
	}
}
