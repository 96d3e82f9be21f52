/*
 * Gives a module's client code information about the current session in two forms: a script that
 * defines the global $_SessionInfo, and JSON from an endpoint that requires authentication. Both
 * go through GetSessionInfoInternal. That method always fills in the session status. It adds user
 * data, role window and branding options, the role list and the user object fields only when a
 * role is assigned and the session is authorized.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DataLayer;
using DataLayer.Security;
using HEAT.WebUI.Security;
using HEAT.WebUI.Security.Session;
using SaaS.Shared;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using Microsoft.AspNetCore.Http;
using System.Web.Script.Serialization;
using JsonReadWrite;
using SharedLibrary;

namespace SaaS.WebUI.MVC
{
    public class ModuleSessionController : Controller
    {
        [Route("Modules/{moduleId}/ModuleSession/SessionInfo.js")]
        public JavaScriptResult SessionInfoJs(string moduleId)
        {
            var result = new JavaScriptResult();
            

            try
            {
                var httpContext = ContextConverter.Convert(HttpContext.ApplicationInstance.Context);
                var isAuth = new CurrentRequest(httpContext.Request).IsAuthorized;
               
                // If the request is not authorized or has no role, no script is set and the
                // variable is not defined.
                if (isAuth==true)
                {
                    var roleName= new CurrentRequest(httpContext?.Request).AppRole;
                
                    if (roleName != null)
                    {
                        var sessionInfo = GetSessionInfoInternal(moduleId);
                        string srser = JsonSerializer.Instance.Serialize(sessionInfo);
                        result.Script = "var $_SessionInfo =" + srser + ";";
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure reaches the browser as an alert. JavaScriptStringEncode with true
                // escapes the message and wraps it in double quotes.
                result.Script = "alert(" + HttpUtility.JavaScriptStringEncode(ex.Message, true) + ");";
            }
            
            return result;
        }

        [Route("Modules/{moduleId}/ModuleSession/GetSessionInfo")]
        [SaaSAuthenticated("~/")]
        public JsonResult GetSessionInfo(string moduleId)
        {
            try
            {
                // The JsonResult keeps the default JsonRequestBehavior.DenyGet, so the data is
                // delivered for POST requests.
                return new JsonResult
                {
                    Data = GetSessionInfoInternal(moduleId)
                };
            }
            catch (Exception e)
            {
                // Errors come back as a SaaSException object in the JSON body instead of as an
                // HTTP error status.
                return new JsonResult
                {
                    Data = new SaaSException(e.Message)
                };
            }
        }

        private SessionInfo GetSessionInfoInternal(string moduleId)
        {
            var result = new SessionInfo { SessionStatus = SessionController.GetSessionStatus()};
            // The session status is returned alone unless both flags are set.
            if (result.SessionStatus.RoleAssigned && result.SessionStatus.Authorized)
            {
                var httpContext = ContextConverter.Convert(HttpContext.ApplicationInstance.Context);

                result.UserData = SessionController.GetUserDataInternal(HttpContext.ApplicationInstance.Context);



                // Role window options are read for the role currently active in the session.
                result.RoleWindowOptions =
                    DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions>(
                        new CurrentRequest(httpContext.Request).SessionContext.CurrentRole(),new CurrentRequest(httpContext.Request).SessionContext);

                // Branding is looked up by the BrandingID from the role window options, so this
                // step must come after the previous one.
                result.BrandingOptions =
                    DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions>(result.RoleWindowOptions.BrandingID,new CurrentRequest(httpContext.Request).SessionContext);

                result.UserData.userRoleList = Authorization.GetCurrentUserRolewithURL(new CurrentRequest(httpContext.Request).SessionContext);


                // A fresh dictionary replaces whatever ObjectFields the user data already held.
                result.UserData.ObjectFields = new SerializableDictionary<string, object>();

                // Null field values are skipped. Date and Time values are stored as their ToString
                // text, and every other value is stored as it is.
                foreach (var item in Authorization.GetAllFieldsOfCurrentUserObject(new CurrentRequest(httpContext.Request).SessionContext).Where(r => r.Value != null))
                {
                    if (item.Value is Date)
                    {
                        result.UserData.ObjectFields.Add(item.Key, item.Value.ToString());
                    }
                    else if (item.Value is Time)
                    {
                        result.UserData.ObjectFields.Add(item.Key, item.Value.ToString());
                    }
                    else
                    {
                        result.UserData.ObjectFields.Add(item.Key, item.Value);
                    }
                }
            }

            return result;
        }
    }
}
