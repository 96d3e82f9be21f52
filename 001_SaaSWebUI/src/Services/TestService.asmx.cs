/*
 * Script-callable service with two calls that only check for a valid session, one returning its
 * argument unchanged, for exercising the service pipeline.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web.Script.Serialization;

using HEAT.MsgAttach;
using ServiceManager.Logging;
using SessionContext = SaaS.WebUI.SessionContext;


namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class TestService : AppWebService
    {

        public TestService()
        {
        }
        public TestService(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }


        [WebMethod]
        public void TestMethod1()
        {
            // Both methods call SessionAssert with 500 before doing anything else.
            SessionAssert(500);
        }

        [WebMethod]
        public string TestMethod2(string param)
        {
            SessionAssert(500);
            return param;
        }
    }
}
