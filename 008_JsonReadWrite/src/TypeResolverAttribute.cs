/*
 * Marks a field or property whose runtime type is chosen during deserialization by the static
 * method named in Method, looked up on Type.
 */
using System;

namespace JsonReadWrite
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public sealed class TypeResolverAttribute : Attribute
	{
		public Type Type { get; set; }

		public string Method { get; set; }

		public string ForMember { get; set; }
	}
}
