/*
 * Editable access policy that also serves as a read-only IAccessPolicyDefinition. The interface
 * returns most collections as the same objects. Module and publish rights are instead wrapped, on
 * each read, in a live view that types the values as IModuleRightsMetaData, and a null dictionary
 * gives null. Business object rights are looked up by table ref through the case-insensitive
 * dictionaries the setters keep.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class AccessPolicyDefinition : IAccessPolicyDefinition
	{
		public string BundleName { get; set; }
		public Dictionary<string, ModuleRightsMetaData> ModuleRights { get; set; }
		// table refs are matched regardless of case, as everywhere else: a dictionary of them set here, by code or when the
		// policy is read from its JSON, is kept with a case-insensitive comparer
		Dictionary<string, BusinessObjectRightsMetaData> _businessObjectRights;
		Dictionary<string, RowConditionDefinition> _businessObjectRowConditions;
		public Dictionary<string, BusinessObjectRightsMetaData> BusinessObjectRights { get { return _businessObjectRights; } set { _businessObjectRights = IgnoringCase(value); } }
		public Dictionary<string, RowConditionDefinition> BusinessObjectRowConditions { get { return _businessObjectRowConditions; } set { _businessObjectRowConditions = IgnoringCase(value); } }
		public SecurityRight? DefaultBusinessObjectRights { get; set; }
		public SecurityRight? DefaultBusinessObjectFieldRights { get; set; }
		public List<string> GrantAllowRoles { get; set; }
		public List<string> AllowedAddOns { get; set; }
		public Dictionary<string, ModuleRightsMetaData> PublishRights { get; set; }
		public bool DownloadRights { get; set; }
		public bool EmailSearchRights { get; set; }
		public bool ApplyMspSecurity { get; set; }

		/// <summary>
		/// A new view is built on each read over the dictionary set at that moment, so a view kept
		/// after ModuleRights is reassigned still shows the old dictionary.
		/// </summary>
		IReadOnlyDictionary<string, IModuleRightsMetaData> IAccessPolicyDefinition.ModuleRights => ReadOnlyViews.Dictionary<string, ModuleRightsMetaData, IModuleRightsMetaData>(ModuleRights);
		IReadOnlyDictionary<string, BusinessObjectRightsMetaData> IAccessPolicyDefinition.BusinessObjectRights => BusinessObjectRights;
		IReadOnlyDictionary<string, RowConditionDefinition> IAccessPolicyDefinition.BusinessObjectRowConditions => BusinessObjectRowConditions;
		IReadOnlyList<string> IAccessPolicyDefinition.GrantAllowRoles => GrantAllowRoles;
		IReadOnlyList<string> IAccessPolicyDefinition.AllowedAddOns => AllowedAddOns;
		IReadOnlyDictionary<string, IModuleRightsMetaData> IAccessPolicyDefinition.PublishRights => ReadOnlyViews.Dictionary<string, ModuleRightsMetaData, IModuleRightsMetaData>(PublishRights);

		public BusinessObjectRightsMetaData GetBusinessObjectRights(string tableRef)
		{
			BusinessObjectRightsMetaData rights;
			// A null ref, no dictionary or no entry all give null; since the dictionary ignores
			// case, "incident" finds an entry stored under "Incident".
			if (tableRef != null && BusinessObjectRights != null && BusinessObjectRights.TryGetValue(tableRef, out rights))
				return rights;
			return null;
		}

		static Dictionary<string, T> IgnoringCase<T>(Dictionary<string, T> value)
		{
			// A dictionary already using StringComparer.OrdinalIgnoreCase is kept as the same
			// instance, so the caller's later edits show through. Any other dictionary is copied,
			// so later edits do not show, and the copy throws when two keys differ only in case.
			return value == null || value.Comparer == StringComparer.OrdinalIgnoreCase ? value : new Dictionary<string, T>(value, StringComparer.OrdinalIgnoreCase);
		}
	}
}
