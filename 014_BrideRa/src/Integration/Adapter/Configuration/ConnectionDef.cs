/*
 * Serializable connection settings: a tenant id plus free-form attributes. SetAttribute uses
 * reflection to find, case-insensitively on the runtime type, a public writable string property
 * with the given name and stores the value there; otherwise the value goes into the
 * case-insensitive Attributes map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class ConnectionDef
	{
		public string TenantID { get; set; }

		public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public void SetAttribute(string name, string value)
		{
			var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			// On a FileAdapterConnectionDef, SetAttribute("filepath", v) sets FilePath, while a
			// name with no such property, such as Port, goes to Attributes and replaces any key
			// that differs only in case.
			if (property != null && property.CanWrite && property.PropertyType == typeof(string))
			{
				property.SetValue(this, value);
				return;
			}

			Attributes[name] = value;
		}
	}
}
