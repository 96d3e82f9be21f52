/*
 * Quick action that assigns a list of variable parameter values, which read-only callers see as
 * IVariablesParameterValue items.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class VariablesActionMetaData : QuickActionMetaData, IVariablesActionMetaData
	{
		public List<VariablesParameterValue> ParameterValues { get; set; }

		IReadOnlyList<IVariablesParameterValue> IVariablesActionMetaData.ParameterValues => ParameterValues;
	}
}
