/*
 * Window settings for one role: the branding to use, a workspace list and a separate mobile
 * workspace list, help links, and flags for click-to-talk, for restricting web login and for
 * overriding the default branding options.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IRoleWindowOptions : IReadOnlyMetaData
	{
		string Id { get; }
		string RoleID { get; }
		string BrandingID { get; }
		IReadOnlyList<IWorkspaceConfig> Workspaces { get; }
		IReadOnlyList<IWorkspaceConfig> MobileWorkspaces { get; }
		IReadOnlyList<IHelpLink> HelpLinks { get; }
		bool AllowClick2Talk { get; }
		bool RestrictWebUILogin { get; }
		bool OverwriteDefaultBrandingOptions { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
