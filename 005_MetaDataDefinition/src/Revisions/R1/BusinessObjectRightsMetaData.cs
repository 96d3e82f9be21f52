/*
 * Rights for one business object, with per-field overrides.
 */
using System.Collections.Generic;
using DataLayer;

namespace MetaDataDefinition.Revisions.R1
{
	public class BusinessObjectRightsMetaData
	{
		public SecurityRight? Rights { get; set; }
		public SecurityRight? DefaultFieldRights { get; set; }
		public Dictionary<string, SecurityRight> FieldRights { get; set; }

		/// <summary>
		/// A null name, no FieldRights or no entry falls back to DefaultFieldRights, which may
		/// itself be null.
		/// </summary>
		public SecurityRight? GetFieldRights(string fieldName)
		{
			SecurityRight right;
			if (fieldName != null && FieldRights != null && FieldRights.TryGetValue(fieldName, out right))
				return right;
			return DefaultFieldRights;
		}
	}
}
