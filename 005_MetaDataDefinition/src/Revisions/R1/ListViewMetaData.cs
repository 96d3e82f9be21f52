/*
 * List-view layout. It names a grid and, for preview, new-object and edit-object forms, gives a
 * default name plus a per-object list of ListViewFormItem entries. The read-only interface returns
 * these same lists, not copies, so changes made through the class show there too, and it returns
 * null for any list left unset.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ListViewMetaData : ViewMetaData, IListViewMetaData
	{
		public string GridName { get; set; }
		public string PreviewFormName { get; set; }
		public List<ListViewFormItem> PreviewForms { get; set; }
		public string NewObjectFormViewName { get; set; }
		public List<ListViewFormItem> NewObjectFormViews { get; set; }
		public string EditObjectFormViewName { get; set; }
		public List<ListViewFormItem> EditObjectFormViews { get; set; }
		public bool RememberPersonalSettings { get; set; }

		IReadOnlyList<ListViewFormItem> IListViewMetaData.PreviewForms => PreviewForms;
		IReadOnlyList<ListViewFormItem> IListViewMetaData.NewObjectFormViews => NewObjectFormViews;
		IReadOnlyList<ListViewFormItem> IListViewMetaData.EditObjectFormViews => EditObjectFormViews;

		public ListViewMetaData()
		{
			// Every new instance starts as List, not ListView, although LayoutViewType has both.
			Type = LayoutViewType.List;
		}
	}
}
