/*
 * A tree container that also names a parent id property beside its fetch fields.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ITreeRelationshipContainer : ITreeContainer
	{
		string ParentIdProperty { get; }
	}
}
