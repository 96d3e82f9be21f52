/*
 * A field reference paired with the name shown for it.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IDisplayField
	{
		string FieldRef { get; }
		string DisplayName { get; }
	}
}
