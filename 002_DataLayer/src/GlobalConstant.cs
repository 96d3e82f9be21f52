/*
 * Serializable holder for a named global constant: identifier, name, type and value as strings, a
 * description, created and modified audit fields, and a system flag.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class GlobalConstant
	{
		public string RecId { get; set; }

		public string Name { get; set; }

		public string Type { get; set; }

		public string Value { get; set; }

		public string Description { get; set; }

		public DateTime LastModDateTime { get; set; }

		public string LastModifiedBy { get; set; }

		public DateTime CreatedDateTime { get; set; }

		public string CreatedBy { get; set; }

		public bool IsSystem { get; set; }
	}
}
