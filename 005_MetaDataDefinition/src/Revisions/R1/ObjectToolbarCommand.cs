/*
 * Built-in commands that an ObjectToolbarItemMetaData can name in Command.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum ObjectToolbarCommand
	{
		Action,
		Actions,
		Delete,
		Duplicate,
		EditActions,
		Export,
		New,
		NewByType,
		NewByTypeListItem,
		NewByTypeMRU,
		OpenReport,
		Redraw,
		Save,
		ShowPath,
		SwitchToListView
	}
}
