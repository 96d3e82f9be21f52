/*
 * A quick action whose only addition is a list of decision branch cases.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class DecisionActionMetaData : QuickActionMetaData
	{
		public List<DecisionBranchCase> BranchCases { get; set; }
	}
}
