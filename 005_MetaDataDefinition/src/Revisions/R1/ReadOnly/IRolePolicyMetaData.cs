/*
 * Ties a role id to the access policy definition that applies to it.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IRolePolicyMetaData : IReadOnlyMetaData
	{
		string RoleID { get; }
		IAccessPolicyDefinition Policy { get; }
	}
}
