/*
 * A script-callable ASMX web service with one method, HelloWorld. The method runs the base session
 * check and then returns a fixed string, which lets a client test whether a call made under its
 * session gets through.
 */
using DataLayer;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]

    public class APIKeyPing : AppWebService
    {
        public APIKeyPing()
        {
        }

        public APIKeyPing(HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod]
        public string HelloWorld()
        {
            base.SessionAssert(500);
            return "Hello World";
        }
    }
}
