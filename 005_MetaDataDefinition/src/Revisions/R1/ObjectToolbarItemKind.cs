/*
 * Kinds of entry an object toolbar item can be.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum ObjectToolbarItemKind
	{
		Action,
		ActionLink,
		Button,
		Command,
		Filler,
		Group,
		Separator
	}
}
