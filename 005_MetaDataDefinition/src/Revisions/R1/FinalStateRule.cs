/*
 * Named rule with an expression, a Disable flag and a list of exception names.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FinalStateRule
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public bool Disable { get; set; }
		public ExpressionMetaData Expression { get; set; }
		public List<string> Exceptions { get; set; }
	}
}
