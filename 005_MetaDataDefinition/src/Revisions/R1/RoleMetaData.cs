/*
 * Describes a role record with its names, audit stamp and revision counters. Clone makes a shallow
 * copy, and since every member is a string, DateTime or int, the copy shares nothing mutable with
 * its source.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RoleMetaData : IMetaData, IRoleMetaData
	{
		public string RoleID { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public string Id { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
