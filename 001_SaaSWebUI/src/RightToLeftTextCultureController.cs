using CentralConfig.Contract;
using DataLayer;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using HttpCookie = System.Web.HttpCookie;

namespace SaaS.WebUI
{
    /// <summary>
    /// This class is used in CultureController for operations related to Bi-directional Language Support
    /// </summary>
    public class RightToLeftTextCultureController
    {
        // This cookie is set/unset on change culture/tenant switch, which is used while activating the rtl text culture
        public const string CsvRTLTCCookieKey = "CsvRTLTCs";

        // This header is set in every ajax call, except some UI synchronous requests, which is checked in webroute config to set rtl direction
        public const string IsAnalystUIHeaderKey = "is-analyst-ui";
        public const string IsAdminUIHeaderKey = "is-admin-ui";

        // IConfigServiceAPI Object
        private static IConfigServiceAPI _ConfigServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();

        /// <summary>
        /// This method is used to get the current web context
        /// </summary>
        private static HttpContext _WebHttpContext
        {
            get
            {
                return HttpContext.Current;
            }
        }

        /// <summary>
        /// This method is used to get the active session context in the current web context
        /// </summary>
        private static ISessionContext _SessionContext
        {
            get
            {
                var sessionContext =
                       _WebHttpContext.Items.Contains(ContextConst.SessionContext)
                       ? (ISessionContext)_WebHttpContext.Items[ContextConst.SessionContext]
                       : null;

                return sessionContext;
            }
        }

        /// <summary>
        /// This method is used to check if the current request is on Modern Analyst UI using the Quamenia Server specific header
        /// </summary>
        private static bool IsModernAnalystUIRequest()
        {
            _ = bool.TryParse(_WebHttpContext.Request.Headers[IsAnalystUIHeaderKey], out bool isModernAnalystUIFlagSet);
            return isModernAnalystUIFlagSet;
        }

        /// <summary>
        /// This method is used to check if the current request is on Admin UI using the Quamenia Server specific header
        /// </summary>
        private static bool IsAdminUIRequest()
        {
            _ = bool.TryParse(_WebHttpContext.Request.Headers[IsAdminUIHeaderKey], out bool isAnalystUIFlagSet);
            return isAnalystUIFlagSet;
        }

        /// <summary>
        /// This method is used to check if the current request's tenant has RTLForModernAnalystUI feature enabled.
        /// </summary>
        private static bool IsTenantsRTLFeatureEnabled(string tenantId)
        {
            bool isFeatureFlagEnabled = false;
            try
            {
                // Feature Flag for Modern Analyst UI RTL approval and implementation
                // If Feature Flag is Disabled, consider RTL Text Culture not allowed in Language Packs for Admin and Analyst UIs
                // based on the AllowRTLCultures method below
                string featureFlag = ConfigurationManager.AppSettings["EnableRTLForModernAnalystUI"];

                if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(featureFlag))
                {
                    FeatureForTenant tenantFeature = _ConfigServiceAPI.GetTenantFeatures(tenantId).FirstOrDefault((FeatureForTenant f) => { return f.FeatureName.ToLower().Equals(featureFlag.ToLower()); });
                    isFeatureFlagEnabled = tenantFeature != null && tenantFeature.state.Equals(TenantFeatureState.Enabled);
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in checking whether RTL feature flag is enabled.");
            }
            return isFeatureFlagEnabled;
        }

        /// <summary>
        /// This method is used to set/update a web http context item based on its key
        /// </summary>
        private static void SetWebHttpContextItem(string itemKey, object itemValue)
        {
            var itemsDictionary = HttpContext.Current.Items;
            if (!itemsDictionary.Contains(itemKey))
            {
                itemsDictionary.Add(itemKey, itemValue);
            }
            else
            {
                itemsDictionary[itemKey] = itemValue;
            }
        }

        /// <summary>
        /// This method is used to set the value of RTL Text Cultures cookie
        /// </summary>
        private static void SetCookieCsvRTLTCs(string value)
        {
            var rtlTextCulturesCookie = _WebHttpContext.Response.Cookies[CsvRTLTCCookieKey];
            if (rtlTextCulturesCookie == null)
            {
                rtlTextCulturesCookie = new HttpCookie(CsvRTLTCCookieKey);
                _WebHttpContext.Response.Cookies.Add(rtlTextCulturesCookie);
            }

            rtlTextCulturesCookie.Value = value;
        }

        /// <summary>
        /// This method is used to set the active culture in the current session as default culture
        /// </summary>
        private static void SetSessionsActiveCultureToDefault()
        {
            if (_SessionContext is not null)
            {
                string defaultLanguagePackCode = _SessionContext.DefaultLanguagePack();

                // Set Current Language cookie
                var sendCookies = (List<HttpCookie>)_WebHttpContext.Items["_SEND_COOKIES_"];
                if (sendCookies is null)
                    sendCookies = new List<HttpCookie>();

                var currentLanguageCookie = sendCookies?.Find(c => c.Name == ContextConst.CultureCookie);
                if (currentLanguageCookie == null)
                {
                    currentLanguageCookie = new HttpCookie(ContextConst.CultureCookie, defaultLanguagePackCode);
                    sendCookies.Add(currentLanguageCookie);
                }
                else
                {
                    currentLanguageCookie.Value = defaultLanguagePackCode;
                }

                // Set the session context's culture as default during the current request
                SetWebHttpContextItem("_SEND_COOKIES_", sendCookies);
                SetWebHttpContextItem(ContextConst.SessionLanguageId, defaultLanguagePackCode);
                SetWebHttpContextItem(ContextConst.SessionLanguagePack, defaultLanguagePackCode);
                SetWebHttpContextItem(ContextConst.SessionLanguagePackCulture, new CultureInfo(defaultLanguagePackCode));

                // Reset rtl Text Cultures cookie value
                SetCookieCsvRTLTCs(string.Empty);
            }
        }

        /// <summary>
        /// This method is used to check if the culture supports rtl text
        /// </summary>
        public static bool IsRTLTextCulture(string cultureCode)
        {
            bool isCultureTextRTL = false;
            try
            {
                isCultureTextRTL = CultureInfo.GetCultureInfo(cultureCode).TextInfo.IsRightToLeft;
            }
            catch (Exception ex)
            {
                isCultureTextRTL = false;
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in checking whether language supports rtl text direction.");
            }
            return isCultureTextRTL;
        }

        /// <summary>
        /// This method is use to decide if the rtl text cultures should be allowed
        /// based on the feature flag for Modern Analyst UI and request headers sent by Quamenia Server.
        /// 
        /// This method is used while listing active cultures in administration and analyst.
        /// This method is also used to decide whether to override the session's current rtl culture to default culture.
        /// </summary>
        public static bool AllowRTLCultures(string tenantId)
        {
            bool isUITextRTL = false;
            try
            {
                // Check if feature is enabled for requesting tenant
                if (IsTenantsRTLFeatureEnabled(tenantId))
                {
                    isUITextRTL = IsAdminUIRequest() || IsModernAnalystUIRequest();
                }
            }
            catch (Exception ex)
            {
                isUITextRTL = false;
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in checking whether to allow rtl language listing.");
            }
            return isUITextRTL;
        }

        /// <summary>
        /// This method is used to set comma separated string of rtl culture codes present in language packs into a cookie
        /// </summary>
        public static void SetRTLTextCulturesCookie(NameDisplayPair[] availableCultures)
        {
            try
            {
                if (availableCultures is not null && availableCultures.Length > 0)
                {
                    IEnumerable<NameDisplayPair> rtlTextCultures =
                                                    availableCultures.Where(culture => IsRTLTextCulture(culture.Name));
                    string csvRTLTextCultures = string.Join(",", rtlTextCultures.Select(c => c.Name));
                    SetCookieCsvRTLTCs(csvRTLTextCultures);
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in setting RTL cultures csv in cookie.");
            }
        }

        /// <summary>
        /// This method is used to override the session's rtl text culture to default culture when error in activating rtl culture found
        /// </summary>
        public static void OverrideSessionsRTLTextCultureToDefault()
        {
            try
            {
                if (_SessionContext is not null && IsRTLTextCulture(_SessionContext.LanguagePack()) && !IsModernAnalystUIRequest())
                {
                    SetSessionsActiveCultureToDefault();
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in overriding session's RTL culture to default culture.");
            }

        }

        /// <summary>
        /// This method is used to set request header for is-admin-ui
        /// which is checked in web route config
        /// </summary>
        public static void SetIsAdminUIRequestHeader(string value = "true", bool overrideValue = false)
        {
            try
            {
                var headers = _WebHttpContext?.Request?.Headers;
                if (headers != null)
                {
                    if (!headers.AllKeys.Contains(IsAdminUIHeaderKey))
                        headers.Add(IsAdminUIHeaderKey, value);
                    else if (overrideValue)
                        headers.Set(IsAdminUIHeaderKey, value);
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS, LoggingContext.FromSessionContext(_SessionContext), ex, "Error in setting a request is-admin-ui header.");
            }
        }

    }
}
