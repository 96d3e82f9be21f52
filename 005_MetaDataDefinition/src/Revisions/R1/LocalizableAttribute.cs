/*
 * Marks one field or property as localizable, optionally naming identifying fields and an object
 * name to use.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class LocalizableAttribute : Attribute
	{
		public LocalizableAttribute()
		{
		}

		/// <summary>
		/// A bare new LocalizableAttribute() binds to the parameterless constructor instead, so
		/// IdentifyByFields stays null rather than becoming an empty array.
		/// </summary>
		public LocalizableAttribute(params string[] identifyByFields)
		{
			IdentifyByFields = identifyByFields;
		}

		public string[] IdentifyByFields { get; set; }
		public string UseObjectName { get; set; }
	}
}
