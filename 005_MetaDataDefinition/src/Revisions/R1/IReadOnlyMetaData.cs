/*
 * Identity and revision data offered by read-only metadata, plus cloning; LastModified and
 * TenantMetaRevision stay settable through it.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IReadOnlyMetaData : ICloneable
	{
		string Id { get; }
		DateTime LastModified { get; set; }
		string ModifiedBy { get; }
		int Revision { get; }
		int TenantMetaRevision { get; set; }
	}
}
