/*
 * Row condition that combines nested conditions under one operator and sets its Kind to Group on
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class GroupRowCondition : RowConditionDefinition, IGroupRowCondition
	{
		public RowConditionOperator Operator { get; set; }
		public List<RowConditionDefinition> Conditions { get; set; }

		/// <summary>
		/// The read-only view builds a new list on every read, or returns null while Conditions is
		/// null.
		/// </summary>
		IReadOnlyList<IRowConditionDefinition> IGroupRowCondition.Conditions => Conditions?.Cast<IRowConditionDefinition>().ToList();

		public GroupRowCondition()
		{
			Kind = RowConditionKind.Group;
		}
	}
}
