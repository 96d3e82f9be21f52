/*
 * One join as held in GridMetaData.Joins: left and right keys, right table, relationship, join
 * kind and a condition expression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class JoinMetaData
	{
		public string LeftTableKey { get; set; }
		public string RightTableKey { get; set; }
		public string RightTableRef { get; set; }
		public string Relationship { get; set; }
		public QueryJoinKind JoinKind { get; set; }
		public ExpressionMetaData Condition { get; set; }
	}
}
