/*
 * Attribute for fields and properties, allowed once each and inherited; it carries no data.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class IgnoreForCompareAttribute : Attribute
	{
	}
}
