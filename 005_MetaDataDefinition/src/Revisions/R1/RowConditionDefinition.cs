/*
 * One row condition: its kind, the permission it governs, a Not flag that negates it, and uiType.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RowConditionDefinition : IRowConditionDefinition
	{
		public RowConditionKind Kind { get; set; }
		public RowConditionPermission Permission { get; set; }
		public bool Not { get; set; }
		public string uiType { get; set; }
	}
}
