/*
 * Builds the script preamble for a mobile list thumbnail: the session CSRF token, the grid fields
 * of the requested form as formDefinition, a pseudo loader and the design mode flag.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI.HtmlControls;
using HEAT.Layout;
using HEAT.ServiceHelpers.Layout;
using System.Web.Script.Serialization;
using SaaS.WebUI.Design;
using SaaS.WebUI.ThumbnailGenerator;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using ServiceManager.Data.DataTypes;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public class MobileListRenderer : BaseRenderer
    {
        protected HtmlHead Head1;

        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest request = new ThumbGeneratorRequest(Request);
            // Both TableRef and FormName must be non-empty, or a bare Exception is thrown; the
            // request type itself is not checked.
            if (string.IsNullOrEmpty(request.TableRef) || string.IsNullOrEmpty(request.FormName))
                throw new Exception();

            StringBuilder sb = new StringBuilder();
            JavaScriptSerializer s = new JavaScriptSerializer();
            // Unlike the mobile form renderer, the data comes from
            // DesignerController.GetFieldsForGrid, which receives both the form name and the table
            // ref.
            string formDefinition = string.Format("var formDefinition = {0};", s.Serialize(DesignerController.GetFieldsForGrid(request.FormName,request.TableRef,SessionContext)));
            String token = SecurityController.GetSessionCsrfTokenString(SessionContext.GetSessionInfo());

            sb.AppendLine(String.Format("CsrfToken='{0}'", token));

            sb.AppendLine(formDefinition);
            sb.AppendLine("Loader = new Ext.Frs.PseudoLoader();");
            sb.AppendLine("var FormControlsDesignMode = true;");
            return sb.ToString();

        }


    }
}
