using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using DataLayer;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.Account
{
    public class AccountService
    {
        private static readonly TimeSpan UserSettingsLifetime = TimeSpan.FromDays(365);

        public static string GetUserSettings(IRequestCookieCollection cookies, string key)
        {
            var value = cookies?[ContextConst.UserSettingsCookie];
            return string.IsNullOrEmpty(value) ? null : ParseSettings(value)[key];
        }

        public static void UpdateUserSettings(string key, string value, List<DataLayer.HttpCookie> sendCookies, IRequestCookieCollection requestCookies = null, string appPath = null)
        {
            if (sendCookies == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            var current = CookieController.GetCookie(sendCookies, ContextConst.UserSettingsCookie)?.Value ?? requestCookies?[ContextConst.UserSettingsCookie];
            var settings = ParseSettings(current);
            settings[key] = value;
            CookieController.UpdateCookie(sendCookies, ContextConst.UserSettingsCookie, SerializeSettings(settings), appPath, DateTime.Now.Add(UserSettingsLifetime));
        }

        public static string ResolveTenantId(IDictionary contextItems)
        {
            return contextItems?[ContextConst.ApplicationId] as string
                ?? (contextItems?[ContextConst.SessionContext] as ISessionContext)?.ApplicationID();
        }

        public static ISessionContext GetCurrentSessionContext(IDictionary contextItems)
        {
            return contextItems?[ContextConst.SessionContext] as ISessionContext;
        }

        public static ISessionContext CreateSessionFromSID(System.Web.HttpContext httpContext)
        {
            var sid = httpContext?.Request.Cookies[ContextConst.SidCookie]?.Value;
            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            var sessionInfo = ManagementInstance.ValidateSession(sid, false, null);
            return sessionInfo == null ? null : new SessionContext(sessionInfo, httpContext.Convert());
        }

        public static bool IsEulaAcceptanceRequired(string tenantId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static string Logout(IDictionary contextItems, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            return LogoutInternal(GetCurrentSessionContext(contextItems), cookies, appPath, keepRole);
        }

        public string Logout(ISessionContext sessionContext, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            return LogoutInternal(sessionContext, cookies, appPath, keepRole);
        }

        private static string LogoutInternal(ISessionContext sessionContext, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            if (sessionContext != null && !string.IsNullOrEmpty(sessionContext.SessionId()))
            {
                SessionInfo.CleanUpSessionRecord(sessionContext.ApplicationID(), sessionContext.SessionId());
            }

            if (cookies != null)
            {
                CookieController.RemoveCookie(cookies, ContextConst.SidCookie);
                if (!keepRole)
                {
                    UpdateUserSettings(ContextConst.RoleName, string.Empty, cookies, null, appPath);
                }
            }

            return string.IsNullOrEmpty(appPath) ? "/" : appPath;
        }

        private static NameValueCollection ParseSettings(string value)
        {
            return string.IsNullOrEmpty(value) ? new NameValueCollection() : HttpUtility.ParseQueryString(value);
        }

        private static string SerializeSettings(NameValueCollection settings)
        {
            return string.Join("&", settings.AllKeys.Where(k => k != null).Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(settings[k] ?? string.Empty)));
        }
    }
}
