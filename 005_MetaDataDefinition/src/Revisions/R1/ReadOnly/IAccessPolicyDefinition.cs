/*
 * Read-only access policy for a bundle: module and publish rights, per-business-object rights and
 * row conditions keyed by string, optional default rights, role and add-on lists, and feature
 * flags. GetBusinessObjectRights returns the rights for one table reference.
 */
using System.Collections.Generic;
using DataLayer;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IAccessPolicyDefinition
	{
		string BundleName { get; }
		IReadOnlyDictionary<string, IModuleRightsMetaData> ModuleRights { get; }
		IReadOnlyDictionary<string, BusinessObjectRightsMetaData> BusinessObjectRights { get; }
		IReadOnlyDictionary<string, RowConditionDefinition> BusinessObjectRowConditions { get; }
		/// <summary>
		/// Nullable, so a policy can leave this default unset, distinct from every SecurityRight
		/// value.
		/// </summary>
		SecurityRight? DefaultBusinessObjectRights { get; }
		SecurityRight? DefaultBusinessObjectFieldRights { get; }
		IReadOnlyList<string> GrantAllowRoles { get; }
		IReadOnlyList<string> AllowedAddOns { get; }
		IReadOnlyDictionary<string, IModuleRightsMetaData> PublishRights { get; }
		bool DownloadRights { get; }
		bool EmailSearchRights { get; }
		bool ApplyMspSecurity { get; }
		BusinessObjectRightsMetaData GetBusinessObjectRights(string tableRef);
	}
}
