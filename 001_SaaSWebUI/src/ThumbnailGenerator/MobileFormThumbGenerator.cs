/*
 * Produces the description and the renderer URL for a mobile form thumbnail. The request is
 * identified by a table reference and a form name, and when built from names its type is
 * MobileForm.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.Handlers;

    public partial class MobileFormThumbGenerator : ThumbStrategy
    {
        public MobileFormThumbGenerator(ThumbGeneratorRequest thumbRequest)
        {
            this.thumbRequest = thumbRequest;
            this.Initialize();
        }

        public MobileFormThumbGenerator(string TableRef, string FormName)
        {
            // Builds the request from names alone, for use without an incoming HTTP request.
            this.thumbRequest = new ThumbGeneratorRequest() { TableRef = TableRef, FormName = FormName, type = ThumbGeneratorRequestType.MobileForm };
            this.Initialize();
        }

        public override string GetRequestInfo()
        {
            return string.Format("MobileForm:{0}:{1}", this.thumbRequest.TableRef, this.thumbRequest.FormName);
        }

        public override string PrepareThumbGeneratorUrl()
        {
            // The URL points at MobileFormRenderer.aspx with TableRef and FormName. WType is sent
            // as "Form", which ThumbGeneratorRequest parses into the Form type.
            return string.Format("{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}", new object[] 
                {
                    "http", 
                    HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                    HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                    "ThumbnailGenerator/MobileFormRenderer.aspx",
                    HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                    "TableRef",
                    HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                    "FormName",
                    HttpUtility.UrlEncode(this.thumbRequest.FormName),
                    "WType",
                    "Form",
                });
        }
    }
}
