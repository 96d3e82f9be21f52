/*
 * A branch case: a name, expression text, an expression object and a list of quick actions.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class DecisionBranchCase
	{
		public string Name { get; set; }
		public string ExpressionText { get; set; }
		public ExpressionMetaData Expression { get; set; }
		public List<QuickActionMetaData> Actions { get; set; }
	}
}
