/*
 * Builds the script prelude for a form thumbnail page. It first checks that the request is a Form
 * request with a table reference and a form name. It then emits the session CSRF token, the JSON
 * of the form definition and its default data, a pseudo loader, and the flag that puts form
 * controls in design mode.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Text;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.Services;

    public class FormRenderer : BaseRenderer
    {
        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest thumbRequest = new ThumbGeneratorRequest(this.Request);
            // Any other request type, or a null or empty name, aborts rendering with a bare
            // exception before any metadata is loaded.
            if (thumbRequest.type != ThumbGeneratorRequestType.Form ||
                string.IsNullOrEmpty(thumbRequest.TableRef) ||
                string.IsNullOrEmpty(thumbRequest.FormName))
            {
                throw new Exception();
            }
            FormThumbGenerator aGen = new FormThumbGenerator(thumbRequest);

            StringBuilder sbr = new StringBuilder();

            System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();

            // Each value is JSON-serialized and wrapped in a variable declaration, so the page
            // script can read formDefinition and formData as globals.
            string resFormDefinition = string.Format("var formDefinition = {0};", js.Serialize(aGen.GetFormDefinition(this.SessionContext)));
            string resFormData = string.Format("var formData = {0};", js.Serialize(aGen.GetFormDefaultData(this.SessionContext)));
            string str_csrf_token = Services.SecurityController.GetSessionCsrfTokenString(this.SessionContext.GetSessionInfo());

            sbr.AppendLine(string.Format("CsrfToken='{0}'",str_csrf_token));
            sbr.AppendLine(resFormDefinition);
            sbr.AppendLine(resFormData);
            sbr.AppendLine("Loader = new Ext.Frs.PseudoLoader();");
            sbr.AppendLine("var FormControlsDesignMode = true;");

            return sbr.ToString();
        }
    }
}
