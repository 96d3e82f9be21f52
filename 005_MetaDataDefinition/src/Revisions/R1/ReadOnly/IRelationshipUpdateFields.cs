/*
 * Maps a left field to a right field or value, with flags for keeping user edits and for writing
 * only into empty targets.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRelationshipUpdateFields
	{
		string LeftField { get; }
		string RightField { get; }
		string RightValue { get; }
		bool PreserveUserEdits { get; }
		bool PushValueOnlyWhenTargetEmpty { get; }
	}
}
