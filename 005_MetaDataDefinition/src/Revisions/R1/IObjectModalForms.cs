/*
 * Names the form used to create an object and the form used to edit it.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IObjectModalForms
	{
		string CreationForm { get; }
		string EditForm { get; }
	}
}
