/*
 * Groups several row conditions under one operator; because it is itself a row condition, groups
 * can nest.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IGroupRowCondition : IRowConditionDefinition
	{
		RowConditionOperator Operator { get; }
		IReadOnlyList<IRowConditionDefinition> Conditions { get; }
	}
}
