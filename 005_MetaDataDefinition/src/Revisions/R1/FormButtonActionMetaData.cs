/*
 * A command name and its data string for a form button action.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormButtonActionMetaData
	{
		public string CommandName { get; set; }
		public string CommandData { get; set; }
	}
}
