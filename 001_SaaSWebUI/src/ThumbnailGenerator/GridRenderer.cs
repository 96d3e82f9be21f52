/*
 * Builds the script prelude for a grid thumbnail page. It checks for a Grid request with a table
 * reference and a grid name, then emits the CSRF token and the grid definition text from the grid
 * generator.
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

    public class GridRenderer : BaseRenderer
    {
        public override string IncludeDefinitions()
        {
            ThumbGeneratorRequest thumbRequest = new ThumbGeneratorRequest(this.Request);
            if (thumbRequest.type != ThumbGeneratorRequestType.Grid ||
                string.IsNullOrEmpty(thumbRequest.TableRef) ||
                string.IsNullOrEmpty(thumbRequest.GridName))
            {
                throw new Exception();
            }
            GridThumbGenerator aGen = new GridThumbGenerator(thumbRequest);

            System.Text.StringBuilder sbr = new System.Text.StringBuilder();

            System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();

            // GetGridDefinition already returns the text written by the grid data writer. It is
            // therefore placed into the variable declaration as it is.
            string resGridDefinition = string.Format("var gridDefinition = {0};", aGen.GetGridDefinition(this.SessionContext));
            string str_csrf_token = Services.SecurityController.GetSessionCsrfTokenString(this.SessionContext.GetSessionInfo());

            sbr.AppendLine(string.Format("CsrfToken='{0}'",str_csrf_token));
            sbr.AppendLine(resGridDefinition);

            return sbr.ToString();
        }
    }
}
