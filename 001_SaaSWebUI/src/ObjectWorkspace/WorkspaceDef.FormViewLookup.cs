/*
 * Chooses the form view to open for an object, trying in turn the list view's per-object entry,
 * the list view's default new or edit view name, the layout's form view whose TableRef equals
 * objectId, and finally the layout's first form view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ObjectWorkspace
{
    public static partial class WorkspaceDef
    {
        public static IFormViewMetaData FindFormViewByObjectId(ILayoutMetaData layout, IListViewMetaData listView, string objectId, bool isNewRecord, ISessionContext sessionContext)
        {
            string viewName = null;
            if (listView != null)
            {
                // isNewRecord picks the new-object list, otherwise the edit list is used.
                IReadOnlyList<ListViewFormItem> items = isNewRecord ? listView.NewObjectFormViews : listView.EditObjectFormViews;
                if (items != null && !string.IsNullOrEmpty(objectId))
                {
                    ListViewFormItem item = items.FirstOrDefault(i => string.Equals(i.objectId, objectId, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        viewName = item.Form;
                    }
                }
                // This also covers a matched item whose Form is empty.
                if (string.IsNullOrEmpty(viewName))
                {
                    viewName = isNewRecord ? listView.NewObjectFormViewName : listView.EditObjectFormViewName;
                }
            }

            IEnumerable<IFormViewMetaData> formViews = layout.Views.OfType<IFormViewMetaData>();
            // With no list view, viewName stays null and only a view with a null Name would match
            // here.
            IFormViewMetaData formView = formViews.FirstOrDefault(v => v.Name == viewName);
            if (formView == null)
            {
                formView = formViews.FirstOrDefault(v => string.Equals(v.TableRef, objectId, StringComparison.OrdinalIgnoreCase))
                    ?? formViews.FirstOrDefault();
            }
            if (formView == null)
            {
                // Reached only when the layout holds no form view at all.
                throw new Exception(string.Format("Layout {0}: no form view found for object {1}", layout.Name, objectId));
            }
            return formView;
        }
    }
}
