/*
 * Lists the kinds of layout view; ListViewMetaData starts every instance at List.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum LayoutViewType
	{
		DetailView,
		Form,
		FormView,
		List,
		ListView,
		MobileForm,
		MobileList
	}
}
