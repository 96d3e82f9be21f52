/*
 * Quick action metadata with a list of baseline parameters, which IBaselineActionMetaData returns
 * as the same list.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class BaselineActionMetaData : QuickActionMetaData, IBaselineActionMetaData
	{
		public List<BaselineParameter> baselineParameters { get; set; }

		IReadOnlyList<BaselineParameter> IBaselineActionMetaData.baselineParameters => baselineParameters;
	}
}
