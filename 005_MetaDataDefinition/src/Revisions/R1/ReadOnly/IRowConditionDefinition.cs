/*
 * The base of every row condition: its kind, permission, a negation flag and a UI type.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRowConditionDefinition
	{
		RowConditionKind Kind { get; }
		RowConditionPermission Permission { get; }
		bool Not { get; }
		string uiType { get; }
	}
}
