/*
 * A field offered for grid filtering, with its display name.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IGridFilterField
	{
		string FieldRef { get; }
		string DisplayName { get; }
	}
}
