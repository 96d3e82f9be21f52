/*
 * Reports on the tenant's attachment storage setup as plain text. It builds a session context from
 * the request, loads the attachments configuration for that context's application ID, lets
 * AttachmentsController write its check results into a StringWriter, and sends the collected text
 * as the response.
 */
using System;
using System.IO;
using System.Web;
using DataLayer;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.handlers
{
    public class CheckAttachmentsConfiguration : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            var cx = new SessionContext(Context.ContextConverter.Convert(context));
            context.Response.ContentType = "text/plain";
            AttachmentsConfiguration configuration = ConfigServiceAPIExtensions.GetAttachmentsConfiguration(cx.ApplicationID());
            
            using (StringWriter sw = new StringWriter())
            {
                // The checker writes to the buffer rather than to the response, so the whole
                // report is sent in a single Write after it finishes.
                DataLayer.AttachmentsController.CheckAttachmentsConfiguration(cx, configuration, sw);
                context.Response.Write(sw.ToString());
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
