/*
 * Builds thumbnails of designer objects. Each Process method wraps a form, grid or layout part in
 * a ThumbStrategy and hands it to GenerateThumb. GenerateThumb asks the shared ThumbnailManager
 * for the image over a fresh connection and returns whether a non-empty image came back, boxed as
 * object. Layout names arrive as composite strings and are split by the parse helpers.
 */
using System;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.ThumbnailGenerator;
using SaaS.WebUI.ThumbnailGenerator.controllers;

namespace SaaS.WebUI.Services
{
    public partial class ThumbManager
    {
        public object ProcessFormThumb(string TableRef, string formName)
        {
            return GenerateThumb(new FormThumbGenerator(TableRef, formName));
        }

        public object ProcessGridThumb(string TableRef, string gridName)
        {
            return GenerateThumb(new GridThumbGenerator(TableRef, gridName));
        }

        public object ProcessLayoutFormViewThumb(string TableRef, string layoutFormCompositeName)
        {
            string[] names = ParseLayoutFormCompositeName(layoutFormCompositeName);
            // The parse result must hold at least two parts, passed on in order.
            return GenerateThumb(new LayoutFormViewThumbGenerator(TableRef, names[0], names[1]));
        }

        public object ProcessLayoutListViewThumb(string TableRef, string layoutListCompositeName)
        {
            string[] names = ParseLayoutFormCompositeName(layoutListCompositeName);
            return GenerateThumb(new LayoutListViewThumbGenerator(TableRef, names[0], names[1]));
        }

        /// <summary>
        /// A non-empty third part of the composite name overrides the table ref given by the
        /// caller.
        /// </summary>
        public object ProcessLayoutToolbarThumb(string TableRef, string layoutToolbarCompositeName)
        {
            string[] names = ParseLayoutToolbarCompositeName(layoutToolbarCompositeName);
            string layoutName = names[0];
            string viewName = names[1];
            string tableRef = string.IsNullOrEmpty(names[2]) ? TableRef : names[2];

            // The layout must match both name and table exactly. If the layout or its view is not
            // found, the toolbar is treated as belonging to a list view.
            ILayoutMetaData layout = DataLayer.Meta.Readonly.GetAll<ILayoutMetaData>(SessionContext)
                .FirstOrDefault(l => l.Name == layoutName && l.TableRef == tableRef);
            IViewMetaData view = layout == null ? null : layout.Views.FirstOrDefault(v => v.Name == viewName);
            bool isFormView = view != null && view.Type == LayoutViewType.FormView;

            // The view name goes into the third argument for a list view and into the fourth for a
            // form view, with the other left null.
            return GenerateThumb(isFormView
                ? new LayoutToolbarThumbGenerator(tableRef, layoutName, null, viewName)
                : new LayoutToolbarThumbGenerator(tableRef, layoutName, viewName, null));
        }

        /// <summary>
        /// Only whether an image exists is returned; its bytes are not kept here. The connection is
        /// disposed once the call returns.
        /// </summary>
        private bool GenerateThumb(ThumbStrategy strategy)
        {
            using (DataLayer.IConnection cn = new DataLayer.Connection(SessionContext))
            {
                byte[] image = ThumbnailManager.Instance.GetThumbnail(strategy, SessionContext.ApplicationID(), cn, SessionContext);
                return image != null && image.Length > 0;
            }
        }
    }
}
