/*
 * Builds the script prelude for a layout form view thumbnail page. After checking the request, it
 * emits the CSRF token, the JSON of the static form view definition, and an absolute URL prefix
 * for the application root. The loader and design-mode flags follow.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Text;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.ObjectWorkspace;
    using SaaS.WebUI.Services;

    public class FormViewRenderer : BaseRenderer
    {
        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest thumbRequest = new ThumbGeneratorRequest(this.Request);
            // The type must be LayoutFormView, and the table reference, layout name and form view
            // name must all be non-empty. Otherwise a bare exception is thrown before any metadata
            // work.
            if (thumbRequest.type != ThumbGeneratorRequestType.LayoutFormView ||
                string.IsNullOrEmpty(thumbRequest.TableRef) ||
                string.IsNullOrEmpty(thumbRequest.LayoutName) ||
                string.IsNullOrEmpty(thumbRequest.FormViewName))
            {
                throw new Exception();
            }
            LayoutFormViewThumbGenerator aGen = new LayoutFormViewThumbGenerator(thumbRequest);

            // The current request is converted for the URL resolver. "~/" is resolved to the
            // application path, which is then turned into its server-absolute form for UrlPrefix.
            Microsoft.AspNetCore.Http.HttpContext context = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
            string applicationPath = UrlResolver.ResolveUrl(context.Request, "~/");   

            StringBuilder sbr = new StringBuilder();

            System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();

            string resFormViewDefinition = string.Format("var staticFormViewDefinition = {0};", js.Serialize(aGen.GetFormViewDefinition(this.SessionContext)));
            string str_csrf_token = Services.SecurityController.GetSessionCsrfTokenString(this.SessionContext.GetSessionInfo());

            sbr.AppendLine(string.Format("CsrfToken='{0}'",str_csrf_token));

            sbr.AppendLine(resFormViewDefinition);

            sbr.AppendLine(string.Format("var UrlPrefix='{0}';\n", UrlResolver.ResolveServerUrl(context.Request, applicationPath)));

            sbr.AppendLine("Loader = new Ext.Frs.PseudoLoader();");
            sbr.AppendLine("var FormControlsDesignMode = true;");

            return sbr.ToString();
        }
    }
}
