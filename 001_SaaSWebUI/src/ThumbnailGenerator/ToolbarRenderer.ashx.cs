/*
 * Builds the script preamble for toolbar thumbnails of layout form views, child form views and
 * list views. IncludeDefinitions checks the fields that each toolbar type needs and serializes the
 * definition from LayoutToolbarThumbGenerator. It rewrites relative image paths and returns the
 * definition with the session CSRF token and the absolute application URL. Unlike the list view
 * renderer, it emits no loader or design mode lines.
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
     public class ToolbarRenderer : BaseRenderer
    {
        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest request = new ThumbGeneratorRequest(Request);
            // The checks run in order, and each failure throws a bare Exception: table ref and
            // layout name first, then the type must be one of the three toolbar types, then the
            // name that type needs.
            if ( string.IsNullOrEmpty(request.TableRef) || string.IsNullOrEmpty(request.LayoutName))
                throw new Exception();
            if (request.type != ThumbGeneratorRequestType.LayoutFormViewToolbar && request.type != ThumbGeneratorRequestType.LayoutListViewToolbar && request.type != ThumbGeneratorRequestType.LayoutFormViewChildToolbar)
                throw new Exception();
            if (request.type == ThumbGeneratorRequestType.LayoutFormViewToolbar && string.IsNullOrEmpty(request.FormViewName))
                throw new Exception();

            // A child toolbar also needs a tab number of zero or more. For example, TabNo -1 with
            // a form view name still throws, while TabNo 0 passes.
            if (request.type == ThumbGeneratorRequestType.LayoutFormViewChildToolbar)
            {
                if (string.IsNullOrEmpty(request.FormViewName) || request.TabNo < 0)
                    throw new Exception();
            }

            if (request.type == ThumbGeneratorRequestType.LayoutListViewToolbar && string.IsNullOrEmpty(request.ListViewName))
                throw new Exception();

            LayoutToolbarThumbGenerator generator = new LayoutToolbarThumbGenerator(request);
            StringBuilder sb = new StringBuilder();

            Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);
            string contextPath = UrlResolver.ResolveUrl(context.Request, "~/"); 
            JavaScriptSerializer s = new JavaScriptSerializer();
            string toolbarDefinitionString = string.Format("var toolbarDefinition = {0};", s.Serialize(generator.GetToolbarDefinition(SessionContext)));
            // Each relative image or download handler path in the serialized toolbar gets a ../
            // prefix so it resolves one folder up.
            toolbarDefinitionString = toolbarDefinitionString.Replace("images/uploaded", "../images/uploaded");
            toolbarDefinitionString = toolbarDefinitionString.Replace("handlers/ImageDownloadHandler.ashx", "../handlers/ImageDownloadHandler.ashx");

            String token = SecurityController.GetSessionCsrfTokenString(SessionContext.GetSessionInfo());

            sb.AppendLine(String.Format("CsrfToken='{0}'", token));

            sb.AppendLine(toolbarDefinitionString);
            sb.AppendLine(string.Format("var UrlPrefix='{0}';\n", UrlResolver.ResolveServerUrl(context.Request, contextPath)));

            return sb.ToString();
        }

    }
}
