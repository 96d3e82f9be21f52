/*
 * A field rule that can also be marked deleted.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldOverrideRule : IFieldRule
	{
		bool IsDeleted { get; }
	}
}
