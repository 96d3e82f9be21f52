/*
 * A field-bound form control that also names a link field and its grid.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFormLinkFieldControlMetaData : IFormDataControlMetaData
	{
		string LinkFieldRef { get; }
		string LinkGridName { get; }
	}
}
