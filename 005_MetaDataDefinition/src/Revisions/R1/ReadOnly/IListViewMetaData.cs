/*
 * A view that shows a list: it names the grid, keeps a single form name and a list of form items
 * for each of preview, new-object and edit-object forms, and a flag for remembering personal
 * settings.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IListViewMetaData : IViewMetaData
	{
		string GridName { get; }
		string PreviewFormName { get; }
		IReadOnlyList<ListViewFormItem> PreviewForms { get; }
		string NewObjectFormViewName { get; }
		IReadOnlyList<ListViewFormItem> NewObjectFormViews { get; }
		string EditObjectFormViewName { get; }
		IReadOnlyList<ListViewFormItem> EditObjectFormViews { get; }
		bool RememberPersonalSettings { get; }
	}
}
