/*
 * Produces thumbnail inputs for three kinds of layout toolbar: the toolbar of a list view, the
 * toolbar of a form view, and the toolbar of one child panel of a form view. The request type set
 * by the constructor decides which description, URL and toolbar lookup are used. All three kinds
 * share the ToolbarRenderer page and differ only in query parameters. GetToolbarDefinition reads
 * the toolbar from the list view grid data, from the form view data, or from the detail tab
 * toolbar lookup. CheckMetaData calls it and turns a failure into a message.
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

    public partial class LayoutToolbarThumbGenerator : ThumbStrategy
    {
        public LayoutToolbarThumbGenerator(ThumbGeneratorRequest thumbRequest)
        {
            this.thumbRequest = thumbRequest;
            this.Initialize();
        }

        public LayoutToolbarThumbGenerator(string TableRef, string LayoutName, string ListViewName, string FormViewName)
        {
            // The type is chosen by FormViewName: null or empty selects the list view toolbar, and
            // any other value selects the form view toolbar. ListViewName is stored either way.
            // For example, (T, L, "List1", null) gives LayoutListViewToolbar.
            this.thumbRequest = new ThumbGeneratorRequest() { LayoutName = LayoutName, ListViewName = ListViewName, FormViewName = FormViewName, TableRef = TableRef,
                type = string.IsNullOrEmpty(FormViewName) ? ThumbGeneratorRequestType.LayoutListViewToolbar : ThumbGeneratorRequestType.LayoutFormViewToolbar };
            this.Initialize();
        }

        public LayoutToolbarThumbGenerator(string TableRef, string LayoutName, string FormViewName, int tabNo)
        {
            // Builds a child panel toolbar request, where tabNo is the panel position passed to
            // the detail tab toolbar lookup.
            this.thumbRequest = new ThumbGeneratorRequest() { LayoutName = LayoutName, FormViewName = FormViewName, TabNo = tabNo, TableRef = TableRef, type = ThumbGeneratorRequestType.LayoutFormViewChildToolbar };
            this.Initialize();
        } 

        public override string GetRequestInfo()
        {
            // Any type other than the two form toolbar types gets the list toolbar description,
            // whatever the type is.
            if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewToolbar)
            {
                return String.Format("LayoutFormToolbar: Toolbar of {0}:{1}", this.thumbRequest.LayoutName, this.thumbRequest.FormViewName);
            }
            else if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewChildToolbar)
            {
                return String.Format("ChildToolbar: Child Toolbar of {0}:{1} Tab # {2}", this.thumbRequest.LayoutName, this.thumbRequest.FormViewName, this.thumbRequest.TabNo);
            }
            else
            {
                return String.Format("LayoutListToolbar: Toolbar of {0}:{1}", this.thumbRequest.LayoutName, this.thumbRequest.ListViewName);
            }
        }

        public override string PrepareThumbGeneratorUrl()
        {
            // Each branch builds an http URL from the host and the application path, which is
            // empty at "/". The WType value is the enum member name, which ThumbGeneratorRequest
            // parses back into the same type.
            if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewToolbar)
            {
                return string.Format(
                    "{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}&{11}={12}",
                    new object[]
                    {
                        "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                        HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                        "ThumbnailGenerator/ToolbarRenderer.aspx",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "TableRef",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "LayoutName",
                        HttpUtility.UrlEncode(this.thumbRequest.LayoutName),
                        "FormViewName",
                        HttpUtility.UrlEncode(this.thumbRequest.FormViewName),
                        "WType",
                        "LayoutFormViewToolbar"
                    });
            }
            else if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewChildToolbar)
            {
                // The child toolbar URL also carries TabNo as text; for example, TabNo 2 adds
                // &TabNo=2.
                return string.Format(
                    "{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}&{11}={12}&{13}={14}",
                    new object[]
                    {
                        "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                        HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                        "ThumbnailGenerator/ToolbarRenderer.aspx",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "TableRef",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "LayoutName",
                        HttpUtility.UrlEncode(this.thumbRequest.LayoutName),
                        "FormViewName",
                        HttpUtility.UrlEncode(this.thumbRequest.FormViewName),
                        "TabNo",
                        HttpUtility.UrlEncode(this.thumbRequest.TabNo.ToString()),
                        "WType",
                        "LayoutFormViewChildToolbar"
                    });
            }
            else if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutListViewToolbar)
            {
                return string.Format(
                    "{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}&{11}={12}",
                    new object[]
                    {
                        "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                        HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                        "ThumbnailGenerator/ToolbarRenderer.aspx",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "TableRef",
                        HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                        "LayoutName",
                        HttpUtility.UrlEncode(this.thumbRequest.LayoutName),
                        "ListViewName",
                        HttpUtility.UrlEncode(this.thumbRequest.ListViewName),
                        "WType",
                        "LayoutListViewToolbar"
                    });
            }
            else
            {
                // Unlike GetRequestInfo, an unknown type here throws instead of falling back to
                // the list view case.
                throw new ApplicationException("malformed thumb Request");
            }
        }

        public override string CheckMetaData(ISessionContext ctx)
        {
            try
            {
                // The toolbar is discarded; only whether the lookup throws matters here.
                GetToolbarDefinition(ctx);
                return string.Empty;
            }
            catch
            {
                return "Metadata is broken";
            }
        } 

        /// <summary>
        /// Returns the toolbar for the current request type. An unknown type throws, which
        /// CheckMetaData reports as broken metadata.
        /// </summary>
        public ObjectToolbarDef GetToolbarDefinition(ISessionContext ctx)
        {
            ObjectToolbarDef result = null;
            if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutListViewToolbar)
            {                
                ILayoutMetaData lwDef = Meta.Readonly.Get<ILayoutMetaData>(thumbRequest.LayoutName, ctx);
                // Uses the same matching rule as the list view generator: the first view of type
                // List whose name equals ListViewName.
                IListViewMetaData lwDef3 = (IListViewMetaData)lwDef.Views.FirstOrDefault(v => (v.Type == LayoutViewType.List && v.Name == thumbRequest.ListViewName));
                GridViewData data = WorkspaceDef.GetGridViewData(thumbRequest.LayoutName, thumbRequest.TableRef, lwDef3, ctx);

                result = data.toolbarDef;
            }
            else if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewChildToolbar)
            {
                // A request parsed from HTTP without a numeric TabNo keeps TabNo 0, so the panel
                // at position 0 is used.
                result = ObjectToolbarDef.GetDetailTabToolbar(thumbRequest.LayoutName, thumbRequest.FormViewName, thumbRequest.TabNo, null, ctx); 
            }
            else if (this.thumbRequest.type == ThumbGeneratorRequestType.LayoutFormViewToolbar)
            {
                // The full form view data is loaded only to read its toolbar.
                var data = WorkspaceDef.FindFormViewData(thumbRequest.LayoutName, thumbRequest.FormViewName, "(newcli1)", true, new Dictionary<string, bool>(), ctx);
                result = data.toolbarDef; 
            }
            else
            {
                throw new ApplicationException();
            }

            return result;
        }
    }
}
