/*
 * A form control bound to a field through FieldRef.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFormDataControlMetaData : IFormControlMetaData
	{
		string FieldRef { get; }
	}
}
