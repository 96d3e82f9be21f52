/*
 * Marker attribute for interfaces only, not passed on to derived types.
 */
using System;

namespace MetaDataDefinition.Attributes
{
	[AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
	public class MetaDataInterfaceAttribute : Attribute
	{
	}
}
