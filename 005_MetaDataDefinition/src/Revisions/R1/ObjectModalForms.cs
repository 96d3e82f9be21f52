/*
 * Names of the creation and edit forms for an object.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ObjectModalForms : IObjectModalForms
	{
		public string CreationForm { get; set; }
		public string EditForm { get; set; }
	}
}
