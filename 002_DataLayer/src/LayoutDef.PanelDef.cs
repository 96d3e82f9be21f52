/*
 * Resolves a view, or one of a form view's child panels, from layout metadata into a
 * LayoutPanelDef.
 */
using System;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static partial class LayoutDef
    {
        /// <summary>
        /// Finds the view of the layout by name. A negative tabIndex selects the view itself, otherwise the child panel (tab) of a form view.
        /// </summary>
        public static LayoutPanelDef GetLayoutPanelDef(ILayoutMetaData layoutMeta, string viewName, int tabIndex)
        {
            if (layoutMeta == null) throw new ArgumentNullException(nameof(layoutMeta));
            var result = new LayoutPanelDef();
            // Views are matched by name ignoring case; a null Views collection counts as no views.
            var view = (layoutMeta.Views ?? Enumerable.Empty<IViewMetaData>())
                .FirstOrDefault(v => string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));
            // An unknown view returns an empty LayoutPanelDef, never null.
            if (view == null)
                return result;

            var formView = view as IFormViewMetaData;
            if (tabIndex < 0)
            {
                // Each as-cast leaves its property null when the view is not of that type.
                result.FormView = formView;
                result.ListView = view as IListViewMetaData;
                return result;
            }

            // A non-form view, missing panels or an index past the end gives an empty result; with
            // two child panels, tabIndex 2 returns empty.
            if (formView?.ChildPanels != null && tabIndex < formView.ChildPanels.Count)
            {
                result.ChildPanel = formView.ChildPanels[tabIndex] as FormViewChildPanelMetaData;
                result.ChildPanelParentView = formView as FormViewMetaData;
            }
            return result;
        }
    }
}
