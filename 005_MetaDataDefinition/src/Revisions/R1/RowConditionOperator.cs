/*
 * Row condition operators, numbered from 0 (And) to 2 (Conjunction).
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RowConditionOperator
	{
		And,
		Disjunction,
		Conjunction
	}
}
