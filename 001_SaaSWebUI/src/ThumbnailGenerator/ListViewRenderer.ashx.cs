/*
 * Produces the JavaScript preamble for a layout list view thumbnail. IncludeDefinitions validates
 * the request and asks LayoutListViewThumbGenerator for the static list view data and the grid
 * definition. It writes them as global script variables, along with the session CSRF token, the
 * absolute application URL, a pseudo loader and the design mode flag.
 */
using System;
using System.Text;
using ServiceManager.CommonIntegration;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Script.Serialization;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using HEAT.Layout;
using HEAT.ServiceHelpers.Layout;
using HEAT.ServiceHelpers.Form;
using SaaS.WebUI.Design;
using SaaS.WebUI.ThumbnailGenerator;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using SaaS.WebUI.ThumbnailGenerator.handlers;
using ServiceManager.Data.DataTypes;
using SaaS.WebUI.Services;


namespace SaaS.WebUI.ThumbnailGenerator
{
    /// <summary>
    /// Summary description for LayoutListView
    /// </summary>
    public  class ListViewRenderer : BaseRenderer
    {

        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest request = new ThumbGeneratorRequest(Request);
            // A request that is not of type LayoutListView, or that lacks a table ref, layout name
            // or list view name, throws a bare Exception before any data is read.
            if (request.type != ThumbGeneratorRequestType.LayoutListView || string.IsNullOrEmpty(request.TableRef) || string.IsNullOrEmpty(request.LayoutName) || string.IsNullOrEmpty(request.ListViewName))
                throw new Exception();

            // UrlResolver works on an ASP.NET Core request, so the System.Web context is converted
            // first; contextPath is the application root resolved from ~/.
            Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);
            StringBuilder sb = new StringBuilder();

            string contextPath = UrlResolver.ResolveUrl(context.Request, "~/"); 
            LayoutListViewThumbGenerator generator = new LayoutListViewThumbGenerator(request); 
            JavaScriptSerializer s = new JavaScriptSerializer();
            string gridDefinition;
            // The grid definition comes back through the out parameter already as script text and
            // is inserted as-is, while the static data is serialized to JSON here.
            StaticListViewData staticListViewDefinition = generator.GetListViewDefinition(SessionContext, out gridDefinition); 
            string staticListViewDefinitonScript = string.Format("var staticListViewDefinition = {0};", s.Serialize(staticListViewDefinition)); 
            
            string gridDefinitionString = string.Format("var gridDefinition = {0};", gridDefinition);
            // Every occurrence of these relative image and download handler paths gets a ../
            // prefix so they resolve one folder up. Only the static list view script is rewritten,
            // not the grid definition.
            staticListViewDefinitonScript = staticListViewDefinitonScript.Replace("images/uploaded", "../images/uploaded");
            staticListViewDefinitonScript = staticListViewDefinitonScript.Replace("handlers/ImageDownloadHandler.ashx", "../handlers/ImageDownloadHandler.ashx");

            String token = SecurityController.GetSessionCsrfTokenString(SessionContext.GetSessionInfo());

            sb.AppendLine(String.Format("CsrfToken='{0}'", token));

            sb.AppendLine(staticListViewDefinitonScript);
            sb.AppendLine(gridDefinitionString);
            // UrlPrefix holds the absolute server URL of the application root resolved above.
            string url = UrlResolver.ResolveServerUrl(context.Request,contextPath);
            sb.AppendLine(String.Format("var UrlPrefix='{0}';\n", url));            
            sb.AppendLine("Loader = new Ext.Frs.PseudoLoader();");

            sb.AppendLine("var FormControlsDesignMode = true;");
            return sb.ToString();
        }


    }
}
