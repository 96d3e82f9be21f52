/*
 * A flags enum naming the kinds of metadata, so a caller can pick any combination in one value.
 */
using System;

namespace SaaS.WebUI
{
	[Flags]
	public enum MetaDataEntities
	{
		None = 0,
		QuickAction = 1,
		TableMetaData = 2,
		FormMetaData = 4,
		GridMetaData = 8,
		ObjectLayoutMetaData = 16,
		RoleMetaData = 32,
		SavedSearches = 64,
		Dashboards = 128,
		Branding = 256,
		RoleDisplayNames = 512,
		ObjectMatchings = 1024,
		FilterMetaData = 2048,
		/// <summary>
		/// The OR of all twelve single flags, which is 4095.
		/// </summary>
		All = QuickAction | TableMetaData | FormMetaData | GridMetaData | ObjectLayoutMetaData | RoleMetaData | SavedSearches
			| Dashboards | Branding | RoleDisplayNames | ObjectMatchings | FilterMetaData
	}
}
