using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;

using DataLayer;

using HEAT.ServiceHelpers.Security;

using ServiceManager.Logging;
using SaaS.WebUI.Account;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;

using System.Configuration;
using System.Web;
using System.Threading;
using Microsoft.AspNetCore.Http;
using System.Web.Services;

using HEAT.ServiceHelpers;


namespace SaaS.WebUI.Services;

/// <summary>
/// Class to filter the request to be translated
/// </summary>
public class LocalizationFilter : System.Web.IHttpModule
{
    private static RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    public static Regex[] translate =
    [
            new Regex(@"(\.asmx(?!/js))|((\.aspx)|(\.ashx)|(\.svc))([?/]|$)", options),
            new Regex("Modules/([^/]+)/Localization/(SaaS|Ext)", options), //If user is on localization screen, don't override any html. 
            new Regex("directRouter/Index", options),
            new Regex("modules/dashboard/metric/exportchartasxlsx", options), //Don't translate the exported dashboard widgets
            new Regex("/Modules/([^/]+)/(Default|Workspace)(/.*)?", options), //Don't replace anything in a standard page (index.html), just replace the objectDefs
            new Regex("modules/reports/", options),
            new Regex("odata/ReportingProvider", options),
            new Regex("dynamic/ReportingProvider", options),
];

    /// <summary>
    /// Gets the name of the module
    /// </summary>
    public string ModuleName
    {
        get { return "LocalizationFilter"; }
    }

    /// <summary>
    /// Initiates the page
    /// </summary>
    /// <param name="application"></param>
    public void Init(System.Web.HttpApplication application)
    {
        application.BeginRequest += (ApplicationBeginRequest);
    }

    private static void ApplicationBeginRequest(Object application, EventArgs e)
    {
        System.Web.HttpContext context = ((System.Web.HttpApplication)application).Context;
        var httpCtx = ContextConverter.Convert(context);
        var UrlAsString = UrlResolver.GetClientRequestUrl(httpCtx.Request).ToString().ToLower();

        if (!NotResource(UrlAsString))
        {
            // This is to prevent incorrect Translation or ResourceID replacement from happening.
            return;
        }

        string cultureOverride = context.Request.QueryString["CultureOverride"] ?? context.Request.Headers["Culture"] ?? ConfigurationManager.AppSettings["CultureOverride"];
        bool multiLanguageInMainApp;
        bool.TryParse(ConfigurationManager.AppSettings["MultilanguageInMainApp"], out multiLanguageInMainApp);

        if (context.Items["_SEND_COOKIES_"] == null)
        {
            context.Items["_SEND_COOKIES_"] = new List<System.Web.HttpCookie>();
        }

        System.Web.HttpCookie cultureCookie;
        bool hasCultureCookie = false;

        string cultureCookieName;

        // See if we are logged in and determine if we are in self service mode
        bool isSelfService = IsSelfService(context);

        cultureCookieName = ContextConst.CultureCookie;

        if (String.Equals(cultureOverride, Global.Localization.DefaultLanguage, StringComparison.OrdinalIgnoreCase))
        {
            if (SecurityController.IsSoapCall(context))
            {
                return;
            }

        }

        string appId = GetApplicationId(context);
        if (IsValidAndEnabledCulture(cultureOverride, appId, isSelfService))
        {
            try
            {
                context.Items[ContextConst.CultureOverride] = cultureOverride;
                LocalizationController.SetContextCulture(cultureOverride, multiLanguageInMainApp, null);
                LocalizationController.SetThreadCulture(cultureOverride);
                return;
            }
            catch (Exception ex)
            {
                new LogAccess().LogDebug(SubSystemID.SYSTEM, new LoggingContext("SystemLog"), ex);
            }
        }

        cultureCookie = ContextConverter.Convert(DataLayer.CookieController.GetCookie(httpCtx.Request.Cookies, cultureCookieName));
        if (cultureCookie == null)
        {
            var c = DataLayer.CookieController.GetCookie(httpCtx.Request.Cookies, ContextConst.CultureCookie);
            hasCultureCookie = c != null;
            if (hasCultureCookie)
                cultureCookie = ContextConverter.Convert(DataLayer.CookieController.CreateCookie(cultureCookieName, c.Value));
        }
        else
        {
            CookieController.EnsureCookieFlags(ContextConverter.Convert(cultureCookie));
        }
        if ((cultureCookie != null) && multiLanguageInMainApp)
        {
            if (!hasCultureCookie)
            {
                cultureCookie.Expires = DateTime.Now.AddYears(50); // old cookies will contain a max date. it need to be overwritten.
                ((List<System.Web.HttpCookie>)context.Items["_SEND_COOKIES_"]).Add(cultureCookie);
            }

            cultureOverride = cultureCookie.Value;

            if (IsValidAndEnabledCulture(cultureOverride, appId, isSelfService))
            {
                //Applies the correct culture to the application's context and also updates the owner culture of the thread
                if (cultureOverride != Thread.CurrentThread.CurrentCulture.Name)
                {
                    LocalizationController.ChangeLanguage(cultureOverride, multiLanguageInMainApp, ContextConverter.Convert(cultureCookie));
                }
                else
                {
                    try
                    {
                        LocalizationController.SetContextCulture(cultureOverride, false);
                    }
                    catch (Exception ex)
                    {
                        new LogAccess().LogDebug(SubSystemID.SYSTEM, new LoggingContext("SystemLog"), ex);
                    }
                }

                return;
            }
        }

        //Default language from browser
        cultureOverride = LocalizationController.ResolveBrowserLanguage();

        if (IsValidAndEnabledCulture(cultureOverride, appId, isSelfService))
        {
            LocalizationController.ChangeLanguage(cultureOverride, multiLanguageInMainApp, ContextConverter.Convert(cultureCookie));
        }
    }

    private static bool IsSelfService(System.Web.HttpContext context)
    {
        DataLayer.HttpCookie sidCookie = SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current));
        if (sidCookie != null)
        {
            SessionKey key = SessionKey.Parse(sidCookie.Value);
            if (key != null)
            {
                SessionInfo session = SessionInfo.Get(key.TenantID, key.SessionID);
                if (session != null)
                {
                    return session.KeyInfo != null ? session.KeyInfo.IsSelfService : false;
                }
            }
        }

        return false;
    }

    private static string GetApplicationId(System.Web.HttpContext context)
    {
        string appId = null;
        var httpCtx = ContextConverter.Convert(System.Web.HttpContext.Current);
        DataLayer.HttpCookie cookie = SecurityHelper.GetSidCookie(httpCtx);
        if (cookie != null)
        {
            SessionKey key = SessionKey.Parse(cookie.Value);
            appId = key != null ? key.TenantID : null;
        }

        if (string.IsNullOrEmpty(appId))
        {
            var url = UrlResolver.GetClientRequestUrl(httpCtx.Request);
            appId = ManagementInstance.GetId(url);
        }

        if (string.IsNullOrEmpty(appId))
        {
            appId = AccountService.GetUserSettings(httpCtx.Request.Cookies, SaaS.WebUI.ContextConst.AppId);
        }

        return appId;
    }

    private static bool IsValidAndEnabledCulture(string culture, string appId, bool isSelfService)
    {
        bool isValidCulture = LocalizationController.IsValidCulture(culture);
        if (isValidCulture)
        {
            if (!string.IsNullOrEmpty(appId))
            {
                // A try...catch block has been added because if a culture has a frs_def_Languages.Disabled != 'true' but doesn't have
                // a UILanguage row that can't be parsed with the machine's sql culture then a CCT SoapException will be thrown.
                // Having an Exception is better than failing silently because clusters will break. The admin now has the
                // chance to sync the UILanguage table with SysCultureInfo.
                try
                {
                    isValidCulture = LocalizationController.IsCultureEnabled(culture, appId, isSelfService);
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    new LogAccess().LogDebug(SubSystemID.SYSTEM, new LoggingContext("SystemLog"), ex, "IsCultureEnabled service call failed, possibly due to database misconfiguration. Check frs_def_Languages.Disabled column.");
                }
            }
        }

        return isValidCulture;
    }

    private static bool NotResource(string sUrl)
    {
        return translate.Any(regex => regex.IsMatch(sUrl));
    }

    #region IDisposable Members
    public void Dispose()
    {
    }
    #endregion
}
