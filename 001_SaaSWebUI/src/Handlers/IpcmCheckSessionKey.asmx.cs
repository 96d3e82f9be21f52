/*
 * Returns the session id and the two IPCM keys from the session's key info as three CRLF-separated
 * lines, or an empty 500 when the session has no login or role.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class IpcmCheckSessionKey : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
        	var ctxt = new SessionContext(ContextConverter.Convert(context));
            if(string.IsNullOrEmpty(ctxt.LoginID()) || string.IsNullOrEmpty(ctxt.CurrentRole()))
            {
                context.Response.StatusCode = 500; // Internal server error
                return;
            }
            
            var sessionInfo = ctxt.GetSessionInfo();
            // Plain text with no trailing newline.
            context.Response.Write(ctxt.SessionId() + "\r\n" + sessionInfo.KeyInfo.IPCMKey1 + "\r\n" + sessionInfo.KeyInfo.IPCMKey2);
        }

        public bool IsReusable => false;
    }
}
