/*
 * ASMX script service that exposes remote control session operations to browser script. Each web
 * method first calls the base AppWebService's SessionAssert(500) and then delegates to
 * RemoteControlController with this request's SessionContext.
 */
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using HEAT.ServiceHelpers;
using DataLayer;
using SaaS.WebUI.RemoteControl.models;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.RemoteControl.services
{
    /// <summary>
    /// Summary description for RemoteControlService
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class RemoteControlService : Services.AppWebService
    {
        public RemoteControlService()
        {
        }

        /// <summary>
        /// Hands the ASP.NET Core HttpContext to AppWebService, which supplies SessionContext and
        /// SessionAssert.
        /// </summary>
        public RemoteControlService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }

        [WebMethod]
        public RemoteControlValidationResult ValidateRemoteControlCredentials()
        {
            SessionAssert(500);
            return RemoteControlController.ValidateRemoteControlCredentials(SessionContext);
        }

        [WebMethod]
        public RemoteControlSessionResult GetSessionDetails(string sessionid)
        {
            SessionAssert(500);
            // Only GetSessionDetails opens its connection here, and the using block disposes it
            // after the controller returns. The other methods leave connection handling to the
            // controller.
            using (var _cnn = new Connection(SessionContext))
            {
                return RemoteControlController.GetSessionDetails(sessionid, SessionContext, _cnn);
            }
        }

        [WebMethod]
        public string GetSessionState(string sessionid)
        {
            SessionAssert(500);
            return RemoteControlController.GetSessionState(sessionid, SessionContext);
        }

        [WebMethod]
        public bool UpdateSessionState(string sessionid, string state)
        {
            SessionAssert(500);
            return RemoteControlController.UpdateSessionState(sessionid, state, SessionContext);
        }

        [WebMethod]
        public bool SyncSessions()
        {
            SessionAssert(500);
            return RemoteControlController.SyncSessions(SessionContext);
        }
    }
}
