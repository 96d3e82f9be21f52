/*
 * Serves session operations to Ext Direct clients under the "Session" API: status, sign-in, role
 * selection, language change, keep-alive ping, an admin check and a combined session-info payload.
 * Most methods hand work to Services.SessionController, LocalizationController or Authorization.
 * They build a CurrentRequest over the converted System.Web request to reach the session context,
 * and return the outcome as JSON. GetSessionInfo first resets the session's right-to-left text
 * culture to the default. It then builds its payload through GetSessionInfoInternal, which fills
 * user data, role window and branding options, user object fields and feature flags only for a
 * session that is authorized and has a role.
 */
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Security;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using MetaDataDefinition.Revisions.R1.Settings;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.WebUI.App_GlobalResources;
using SaaS.WebUI.Properties;
using SaaS.WebUI.SessionPerf;
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using static DataLayer.Meta;
using AppServer;
using HEAT.BrandingSettings;
using HEAT.WebUI.Analytics.TypeDefinition;
using HEAT.WebUI.Attributes;
using HEAT.WebUI.CS;
using HEAT.WebUI.Security.Attributes;
using HEAT.WebUI.Security.Attributes.Auth;
using HEAT.WebUI.Security.Attributes.Ext.Direct;
using HEAT.WebUI.Security.Cookies;
using HEAT.WebUI.Security.Session;
using System.Web.Mvc;
using SaaS.WebUI.MVC.Helpers;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("Session")]
    public class AppSessionController : DirectController
    {
        #region Direct methods

        /// <summary>
        /// Unlike the other methods except Authenticate, this carries no authentication or
        /// authorization attribute.
        /// </summary>
        public DirectResult GetSessionStatus()
        {
            var result = Services.SessionController.GetSessionStatus();
            return Json(result);
        }

        [ExtDirectAuthenticate]
        public DirectResult GetSessionInfo()
        {
            //after login, while the session is initializing override user prefered language
            //to default language based on metadata in db, because user login page is accessible on
            //default english locale
            RightToLeftTextCultureController.OverrideSessionsRTLTextCultureToDefault();

            // Passes an empty module id, which GetSessionInfoInternal never reads.
            var result = GetSessionInfoInternal("");
            return Json(result);
        }

        [ExtDirectAuthorize]
        public DirectResult GetUserData()
        {
            // Uses the concrete System.Web context taken from the controller's HttpContextBase,
            // not the MVC abstraction.
            var data = Services.SessionController.GetUserDataInternal(GetHttpContextFromHttpContextBase());
            return Json(data);
        }

        [ExtDirectAuthenticate]
        public DirectResult SelectRole(string role)
        {            
            // The role is applied to the session context of a CurrentRequest built over the
            // converted current request.
            var result = Services.SessionController.SelectRole(role, new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request).SessionContext, GetHttpContextFromHttpContextBase());
            return Json(result);
        }

        [ExtDirectAuthorize]
        public DirectResult SetLanguage(string culture)
        {
            // The global:: prefix makes the compiler resolve LocalizationController from the root
            // namespace.
            var result = global::SaaS.WebUI.LocalizationController.CheckNChangeLanguage(culture, GetHttpContextFromHttpContextBase());
            return Json(result);
        }

        [ExtDirectAuthorize]
        public DirectResult Ping()
        {
            // The body does no work, so whether the call succeeds rests on the ExtDirectAuthorize
            // attribute alone.
            return new DirectResult();
        }

        public DirectResult Authenticate(string user, string password)
        {
            var request = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
            // The timezone name comes from HttpContext.Items; because of the as cast it is null
            // when the entry is missing or not a string.
            var result = Services.SessionController.Authorize(user, password, request.ApplicationId, 0, HttpContext.Items[ContextConst.SessionTimezoneName] as string, GetHttpContextFromHttpContextBase(), request.SendCookies, request.AppPath);
            return Json(result);
        }

        [ExtDirectAuthorize]
        public DirectResult IsAdmin()
        {
            var result = Authorization.CanRunAdminTool(new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request).SessionContext);
            return Json(result);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Adds two feature flags to SessionInfo so that GetSessionInfo's JSON carries them; both
        /// stay false unless GetSessionInfoInternal sets them.
        /// </summary>
        public class SessionInfoEx : SessionInfo
        {
            public bool ChatEnabled { get; set; }
            public bool FavoritesEnabled { get; set; }
        }

        private SessionInfo GetSessionInfoInternal(string moduleId)
        {
            var sessionInfo = new SessionInfoEx();
            // The status is always filled, because the client needs it even when nothing else is
            // returned.
            sessionInfo.SessionStatus = Services.SessionController.GetSessionStatus();
            // Both checks must pass; otherwise every other property keeps its default, such as
            // null UserData and false flags.
            if (sessionInfo.SessionStatus.RoleAssigned && sessionInfo.SessionStatus.Authorized)
            {
                var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                sessionInfo.UserData = Services.SessionController.GetUserDataInternal(GetHttpContextFromHttpContextBase());

                sessionInfo.RoleWindowOptions = Readonly.Get<IRoleWindowOptions>(new CurrentRequest(httpContext.Request).SessionContext.CurrentRole(), new CurrentRequest(httpContext.Request).SessionContext);
                // Must follow the line above, because the branding record is looked up by the
                // BrandingID held in the role window options.
                sessionInfo.BrandingOptions = Readonly.Get<IBrandingOptions>(sessionInfo.RoleWindowOptions.BrandingID, new CurrentRequest(httpContext.Request).SessionContext);

                sessionInfo.UserData.userRoleList = DataLayer.Security.Authorization.GetCurrentUserRolewithURL(new CurrentRequest(httpContext.Request).SessionContext);
                // Replaces any ObjectFields that came back with UserData, so only the loop below
                // fills it.
                sessionInfo.UserData.ObjectFields = new SerializableDictionary<string, object>();
                // Fields with null values are skipped. Date and Time values are stored as their
                // ToString text, and every other value is stored unchanged.
                foreach (var item in Authorization.GetAllFieldsOfCurrentUserObject(new CurrentRequest(httpContext.Request).SessionContext).Where(r => r.Value != null))
                {
                    if (item.Value is Date)
                        sessionInfo.UserData.ObjectFields.Add(item.Key, item.Value.ToString());
                    else if (item.Value is Time)
                        sessionInfo.UserData.ObjectFields.Add(item.Key, item.Value.ToString());
                    else
                        sessionInfo.UserData.ObjectFields.Add(item.Key, item.Value);
                }

                var globalConstant = GlobalConstants.getGlobalConstantByName("ChatEnabled", new CurrentRequest(httpContext.Request).SessionContext);
                // The flag turns on only when the constant exists and its value is "True" in any
                // letter case, such as "true" or "TRUE"; a value like "1" leaves it false.
                if (globalConstant != null && globalConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    sessionInfo.ChatEnabled = true;
                }

                var favoriteEnabledGlobalConstant = GlobalConstants.getGlobalConstantByName("SSMFavoritesEnabled", new CurrentRequest(httpContext.Request).SessionContext);
                // Follows the same rule as ChatEnabled, using the "SSMFavoritesEnabled" constant.
                if (favoriteEnabledGlobalConstant != null && favoriteEnabledGlobalConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    sessionInfo.FavoritesEnabled = true;
                }
            }

            return sessionInfo;
        }

        /// <summary>
        /// Reaches the concrete System.Web.HttpContext through the application instance, for the
        /// calls above that need that type rather than HttpContextBase.
        /// </summary>
        private System.Web.HttpContext GetHttpContextFromHttpContextBase()
        {
            return HttpContext.ApplicationInstance.Context;
        }

        #endregion
    }
}
