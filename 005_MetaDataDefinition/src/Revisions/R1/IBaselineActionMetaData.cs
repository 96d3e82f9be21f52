/*
 * Quick action contract that adds a read-only list of baseline parameters.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IBaselineActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<BaselineParameter> baselineParameters { get; }
	}
}
