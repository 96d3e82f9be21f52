/*
 * Pairs a role with its access policy. Id is a second name for RoleID, the key named in the
 * MetaDataType attribute. Clone is shallow, so a clone and its source share one Policy object.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_role_policy", "RoleID")]
	public class RolePolicyMetaData : IMetaData, IRolePolicyMetaData
	{
		public string Id
		{
			get { return RoleID; }
			set { RoleID = value; }
		}
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }
		public string RoleID { get; set; }
		public AccessPolicyDefinition Policy { get; set; }

		IAccessPolicyDefinition IRolePolicyMetaData.Policy => Policy;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
