/*
 * Permission record for one table, whose id field is TableRef. It holds one overall Permissions
 * value and one for each kind of item the table owns. The constructors fill every category from a
 * single value, and the three-argument form gives fields and relationships their own value. Id is
 * another name for TableRef.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_permissions", "TableRef")]
	public class PermissionMetaData : IMetaData, IPermissionMetaData
	{
		/// <summary>
		/// Leaves TableRef null and every category None, the enum's zero value.
		/// </summary>
		public PermissionMetaData()
		{
		}

		/// <summary>
		/// Grants AllOps in every category.
		/// </summary>
		public PermissionMetaData(string tableRef)
			: this(tableRef, Permissions.AllOps)
		{
		}

		public PermissionMetaData(string tableRef, Permissions permissions)
		{
			TableRef = tableRef;
			Id = tableRef;
			Permissions = permissions;
			Forms = permissions;
			Lists = permissions;
			Layouts = permissions;
			TriggeredActions = permissions;
			ValidationLists = permissions;
			QuickActions = permissions;
			Searches = permissions;
			Workflows = permissions;
			Rules = permissions;
			DashboardParts = permissions;
			Fields = permissions;
			Relationships = permissions;
		}

		/// <summary>
		/// For example, ("T", Read, None) first sets Permissions and every category to Read in the
		/// chained constructor, then overrides Fields and Relationships to None.
		/// </summary>
		public PermissionMetaData(string tableRef, Permissions permissions, Permissions memberPermissions)
			: this(tableRef, permissions)
		{
			Fields = memberPermissions;
			Relationships = memberPermissions;
		}

		/// <summary>
		/// Reads and writes TableRef, so setting Id also changes the table reference.
		/// </summary>
		public string Id
		{
			get { return TableRef; }
			set { TableRef = value; }
		}
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }
		public string TableRef { get; set; }
		public Permissions Permissions { get; set; }
		public Permissions Forms { get; set; }
		public Permissions Lists { get; set; }
		public Permissions Layouts { get; set; }
		public Permissions TriggeredActions { get; set; }
		public Permissions ValidationLists { get; set; }
		public Permissions QuickActions { get; set; }
		public Permissions Searches { get; set; }
		public Permissions Workflows { get; set; }
		public Permissions Rules { get; set; }
		public Permissions DashboardParts { get; set; }
		public Permissions Fields { get; set; }
		public Permissions Relationships { get; set; }

		/// <summary>
		/// Shallow MemberwiseClone. Every field is a value type or a string, so changing the copy's
		/// properties leaves the original unchanged.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
