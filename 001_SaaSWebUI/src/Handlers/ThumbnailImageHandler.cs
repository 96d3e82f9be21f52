/*
 * Streams a stored attachment's content for the id in the query string when the request carries a
 * session cookie. The app id comes from the request items or, failing that, from the tenant of the
 * validated session, and the content is read through AttachsController. A missing cookie, an
 * oversized request and any error inside the try block give a 404, and that block always ends by
 * flushing and ending the response.
 */
using System;
using System.Web;
using HEAT.Attachments.Controllers;
using DataLayer;
using SaaS.WebUI.Management;
using HEAT.ServiceHelpers.Security;
using SaaS.WebUI.Context;
using HEAT.Attachments.Models;

namespace SaaS.WebUI.Handlers
{
    public class ThumbnailImageHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext httpContext)
        {
            string Id;
            if (httpContext.Request.QueryString["id"] != null)
            {
                Id = httpContext.Request.QueryString["id"];
            }
            else
            {
                // Thrown before the try block, so a missing id is not turned into a 404.
                throw new ArgumentException("No parameter specified");
            }

            var response = httpContext.Response;
            var context = ContextConverter.Convert(httpContext);

            try
            {
                // Check only general maximum attachment size, because there is no specific Attachment type (except blobImageArea).
                if (httpContext.Request.ContentLength > Global.MaxAllowedContentLengthBytes)
                {
                    throw (new Exception("Maximum request length exceeded."));
                }

                var appId = HttpContext.Current?.Items["SaaSAppId"] as string;
                var cookie = SecurityHelper.GetSidCookie(context);
                // Check the provided cookie
                if (cookie != null)
                {
                    var sessionInfo = ManagementInstance.ValidateSession(cookie.Value, true, null);
                    appId = appId ?? sessionInfo?.TenantId;

                    // The attachment is read under a session context built from appId and the
                    // fixed name "InternalServices", not under the caller's own session.
                    var raw = AttachsController.GetContent(new SessionContext(new SessionInfo(appId, string.Empty, "InternalServices", null), context), Id);

                    response.ContentType = AttachsController.GetMimeType(raw.ATTACHNAME);
                    response.BinaryWrite(raw.Binary);
                }
                else
                {
                    response.StatusCode = 404; // NotFound
                }

            }

            catch (Exception)
            {
                response.StatusCode = 404;
                return;
            }
            finally
            {
                response.Flush();
                response.End();
            }
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
