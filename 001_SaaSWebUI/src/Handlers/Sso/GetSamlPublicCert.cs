/*
 * Serves the tenant's public certificate as a file download. The tenant is the application ID from
 * the request's session context; that ID names the file "<appId>.cer", and the certificate bytes
 * come from the config service's GetTenantPublicCertificate for the same ID.
 */
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using DataLayer;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using SaaS.WebUI;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers.Sso
{
    public class GetSamlPublicCert : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // octet-stream plus the attachment header below makes browsers save the bytes rather
            // than try to display them.
            context.Response.ContentType = @"application/octet-stream";

            var sessionContext = new SessionContext(ContextConverter.Convert(context));

            // Generate a filename using the request's ApplicationID.
            var appId = sessionContext.ApplicationID();
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + appId + ".cer\"");

            // the TenantId should match the ApplicationID.
            byte[] newBytes = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantPublicCertificate(sessionContext.ApplicationID());

            // The bytes are written exactly as the config service returned them, with no
            // conversion.
            context.Response.BinaryWrite(newBytes);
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
