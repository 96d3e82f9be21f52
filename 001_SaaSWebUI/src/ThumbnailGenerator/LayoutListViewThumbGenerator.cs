/*
 * Produces thumbnail inputs for one list view of a layout. GetListViewDefinition finds the named
 * list view in the layout metadata and loads its grid view data. It returns a grid definition with
 * three sample rows through an out parameter. If the view names a default preview form, it also
 * loads that form's definition and default data. CheckMetaData performs the same build and reports
 * any failure as a message.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.ObjectWorkspace;
    using SaaS.WebUI.Services;

    public partial class LayoutListViewThumbGenerator : ThumbStrategy
    {
        private string _revision;

        public LayoutListViewThumbGenerator(ThumbGeneratorRequest thumbRequest)
        {
            this.thumbRequest = thumbRequest;
            this.Initialize();
        }

        /// <summary>
        /// Builds a LayoutListView request from names alone, for use without an incoming HTTP
        /// request.
        /// </summary>
        public LayoutListViewThumbGenerator(string TableRef, string LayoutName, string ListViewName)
        {
            this.thumbRequest = new ThumbGeneratorRequest() { LayoutName = LayoutName, ListViewName = ListViewName, TableRef = TableRef, type = ThumbGeneratorRequestType.LayoutListView };
            this.Initialize();
        }

        public override string GetRequestInfo()
        {
            return string.Format("LayoutListView:{0}:{1}:{2}", this.thumbRequest.TableRef, this.thumbRequest.LayoutName, this.thumbRequest.ListViewName);
        }

        public override string PrepareThumbGeneratorUrl()
        {
            // The URL points at ListViewRenderer.aspx with TableRef, LayoutName, ListViewName and
            // WType=LayoutListView. The path segment is empty when the application runs at "/".
            return string.Format("{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}", 
                new object[] 
                {
                    "http", 
                    HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                    HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                    "ThumbnailGenerator/ListViewRenderer.aspx",
                    HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                    "TableRef",
                    HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                    "LayoutName",
                    HttpUtility.UrlEncode(this.thumbRequest.LayoutName),
                    "ListViewName",
                    HttpUtility.UrlEncode(this.thumbRequest.ListViewName),
                    "WType",
                    "LayoutListView"
                });
        } 

        public StaticListViewData GetListViewDefinition(ISessionContext ctx, out string gridDef)
        {
            ILayoutMetaData lwDef = Meta.Readonly.Get<ILayoutMetaData>(thumbRequest.LayoutName, ctx);
            // A view matches only if its type is List and its name equals ListViewName. The first
            // match is used; with no match, null is passed to the grid view lookup.
            IListViewMetaData lwDef3 = (IListViewMetaData)lwDef.Views.FirstOrDefault(v => (v.Type == LayoutViewType.List && v.Name == thumbRequest.ListViewName));
            GridViewData data = WorkspaceDef.GetGridViewData(thumbRequest.LayoutName, thumbRequest.TableRef, lwDef3, ctx);
            // gridDef is assigned before the preview form is checked, so callers receive the grid
            // text in both branches.
            gridDef = GridThumbGenerator.GetGridDefinition(ctx, data.gridName, 3);

            // A null or empty preview form name gives a result whose preview definition and data
            // are both null.
            if (!string.IsNullOrEmpty(data.defaultPreviewForm))
            {
                IFormMetaData formDefMeta = Meta.Readonly.Get<IFormMetaData>(data.defaultPreviewForm, ctx);
                FormDef formDef = new FormDef(ctx, data.defaultPreviewForm, formDefMeta);
                // The default data is loaded for the request's table reference, not for a table
                // taken from the form definition.
                FormServiceResult formData = (FormData.GetFormDefaultData(data.defaultPreviewForm, thumbRequest.TableRef, "(newcli1)", null, null, null, null, null, ctx));

                return new StaticListViewData { gridViewData = data, previewFormDef = formDef, previewFormData = formData.Data };
            }
            else
            {
                return new StaticListViewData { gridViewData = data, previewFormDef = null, previewFormData = null };
            }
        }

        public override string CheckMetaData(ISessionContext ctx)
        {
            try
            {
                // The out value is discarded; only whether the build throws matters here.
                string gridDef = string.Empty;
                GetListViewDefinition(ctx, out gridDef);

                return string.Empty;
            }
            catch
            {
                return "Metadata is broken or form view is used outside of general context";
            }
        }
    }
}
