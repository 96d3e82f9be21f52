/*
 * Marks a field or property that JsonReadWriteContractResolver leaves out of reading and writing.
 */
using System;

namespace JsonReadWrite
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public sealed class JsonIgnoreAttribute : Attribute
	{
	}
}
