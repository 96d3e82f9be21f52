/*
 * Web methods that let a client log in with credentials, read workspace, business-object, form and
 * grid data using the session key it gets back, and log out. AuthenticateUser returns that key as
 * a string. Each read method validates the key string through ManagementInstance.ValidateSession
 * and wraps the result in a new SessionContext together with the stored core HttpContext. It then
 * calls a controller and returns the controller's result serialized to JSON by
 * JavaScriptSerializer.
 */
using DataLayer;
using System;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.Script.Services;
using System.Security;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.ObjectWorkspace;
using System.Web;
using SaaS.WebUI;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for LoadGenerator
    /// </summary>
    [WebService]
    [ScriptService]
    public class LoadGenerator : AppWebService
    {
        /// <summary>
        /// Only the HttpContext constructor sets this field; after the parameterless constructor it
        /// stays null and is passed as null into every SessionContext built below.
        /// </summary>
        private Microsoft.AspNetCore.Http.HttpContext httpContextCore = null;
        public LoadGenerator()
        {
        }
        public LoadGenerator(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            httpContextCore = httpContext;
        }

        [WebMethod(Description = "Authenticates user")]
        public string AuthenticateUser(string username, string password, string appId, string role)
        {
            Roles roleSpecified;
            DataLayer.SessionInfo sessionInfo;
            // Any status other than OK ends the call with a SecurityException, so sessionInfo is
            // only read after a successful login.
            if (AuthenticationUtilities.AuthenticateUser(username, password, appId, role, out roleSpecified, out sessionInfo) != HttpAuthStatus.OK)
            {
                throw new SecurityException("Authentication failed.");
            }
            // The key string returned here is what the read methods take as SessionkeyString and
            // what Logout takes as sessionKey.
            return sessionInfo.GetSessionKey().ToString();
        }

        [WebMethod(Description = "Authenticates user")]
        public void Logout(string sessionKey, string AppId)
        {
            // Removes the stored session record for this app and key, then clears the cookies
            // queued for the response.
            DataLayer.SessionInfo.CleanUpSessionRecord(AppId, sessionKey);
            SendCookies.Clear();
        }

        [WebMethod(Description = "GetWorkspaceData")]
        public string GetWorkspaceData(string ObjectId, string LayoutName, string SessionkeyString)
        {
            // Every call validates the key again and builds a new context; no context is kept
            // between requests.
            var context = new SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(SessionkeyString, true, null), httpContextCore);
            var data = WorkspaceDef.GetWorkspaceData(
                ObjectId,
                LayoutName,
                context);
            // The data goes back as a JSON string rather than as a structured SOAP type, and the
            // methods below do the same.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(data);
        }

        [WebMethod(Description = "GetAllBusinessObjects")]
        public string GetAllBusinessObjects(string SessionkeyString)
        {
            var context = new SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(SessionkeyString, true, null), httpContextCore);
            var list = AppDesignCtrl.GetAllBusinessObjects(context, string.Empty);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(list);
        }

        [WebMethod(Description = "GetObjectFormsList")]
        public string GetObjectFormsList(string table, string SessionkeyString)
        {
            var context = new SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(SessionkeyString, true, null), httpContextCore);
            var list = BusinessObjectCtrl.GetObjectFormsList(table, context);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(list);
        }

        [WebMethod(Description = "GetObjectFormsList")]
        public string GetObjectGridsList(string table, string SessionkeyString)
        {
            var context = new SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(SessionkeyString, true, null), httpContextCore);
            var list = BusinessObjectCtrl.GetObjectGridsList(table, false, context);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(list);
        }
    }
}
