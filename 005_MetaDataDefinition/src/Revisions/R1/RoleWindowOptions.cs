/*
 * Holds a role's desktop setup: branding, workspace lists for web and mobile, help links and UI
 * flags. Id forwards to RoleID, the key named in the attribute, so setting either one changes
 * both.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_role_desktops", "RoleID")]
	public class RoleWindowOptions : IMetaData, IRoleWindowOptions
	{
		public string Id
		{
			get { return RoleID; }
			set { RoleID = value; }
		}
		public string RoleID { get; set; }
		public string BrandingID { get; set; }
		public List<WorkspaceConfig> Workspaces { get; set; }
		public List<WorkspaceConfig> MobileWorkspaces { get; set; }
		public List<IHelpLink> HelpLinks { get; set; }
		public bool AllowClick2Talk { get; set; }
		public bool RestrictWebUILogin { get; set; }
		public bool OverwriteDefaultBrandingOptions { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// These three read-only views hand out the same lists rather than copies, so changes made
		/// through the class show up in them.
		/// </summary>
		IReadOnlyList<IWorkspaceConfig> IRoleWindowOptions.Workspaces => Workspaces;
		IReadOnlyList<IWorkspaceConfig> IRoleWindowOptions.MobileWorkspaces => MobileWorkspaces;
		IReadOnlyList<IHelpLink> IRoleWindowOptions.HelpLinks => HelpLinks;

		/// <summary>
		/// Shallow copy: a clone shares the Workspaces, MobileWorkspaces and HelpLinks lists with
		/// its source, so give a clone its own lists before you edit them.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
