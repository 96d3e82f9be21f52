/*
 * How a Rel2 relationship joins: a condition expression, a foreign key field, and link and
 * category fields.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class Rel2JoinCondition
	{
		public ExpressionMetaData Condition { get; set; }
		public string ForeignKeyField { get; set; }
		public string R148LinkField { get; set; }
		public string R148CategoryField { get; set; }
	}
}
