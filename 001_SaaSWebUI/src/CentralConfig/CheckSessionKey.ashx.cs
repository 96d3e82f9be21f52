/*
 * HTTP handler that reads the sessionKey request value, parses it with DataLayer.SessionKey.Parse
 * and writes the key's TenantID as plain text, answering with status 500 when parsing yields null.
 */
using System.Web;
using System.Web.Services;

namespace CentralConfig
{
    /// <summary>
    /// Returns the tenant id of the given session key
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class CheckSessionKey : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            var strSk = context.Request["sessionKey"];
            // A missing or empty key ends the request with an empty body and the default status.
            if (string.IsNullOrEmpty(strSk))
                return;

            var sk = DataLayer.SessionKey.Parse(strSk);

            if (sk != null)
                context.Response.Write(sk.TenantID);
            else
                context.Response.StatusCode = 500;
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
