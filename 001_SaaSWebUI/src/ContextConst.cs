/*
 * Shared string keys and names, gathered as constants so that writers and readers use the same
 * text. The value of every constant is the exact text of its own name. Changing a value changes
 * the key that data is stored and read under, so entries already written under the old text are no
 * longer found.
 */
namespace SaaS.WebUI
{
    public static class ContextConst
    {
        public const string Anonymous = "Anonymous";
        public const string AnonymousLogin = "AnonymousLogin";
        public const string AppAvailable = "AppAvailable";
        public const string AppAware = "AppAware";
        public const string AppConnected = "AppConnected";
        public const string AppId = "AppId";
        /// <summary>
        /// AppIdByPath, AppId and ApplicationId are three different keys; none of them reads data
        /// stored under another.
        /// </summary>
        public const string AppIdByPath = "AppIdByPath";
        public const string AppSupportsAnonymous = "AppSupportsAnonymous";
        public const string ApplicationId = "ApplicationId";
        public const string ApplicationPath = "ApplicationPath";
        public const string AspDotNetAntiForgeryCookie = "AspDotNetAntiForgeryCookie";
        public const string AuthDomain = "AuthDomain";
        public const string AuthType = "AuthType";
        public const string AuthUser = "AuthUser";
        public const string AuthorizeRequest = "AuthorizeRequest";
        public const string CultureCookie = "CultureCookie";
        public const string CultureOverride = "CultureOverride";
        public const string ErrorStatusCode = "ErrorStatusCode";
        public const string ExternalUser = "ExternalUser";
        public const string ForceAuthCookie = "ForceAuthCookie";
        public const string FrameLoginCookie = "FrameLoginCookie";
        public const string IsMetaReadOnly = "IsMetaReadOnly";
        public const string MetaReadOnlyExclusionList = "MetaReadOnlyExclusionList";
        public const string ReferrerUrlCookie = "ReferrerUrlCookie";
        public const string RenewalCsrfTokenCookie = "RenewalCsrfTokenCookie";
        public const string RequestStartTime = "RequestStartTime";
        public const string RoleName = "RoleName";
        public const string SecurityControllerTrace = "SecurityControllerTrace";
        public const string ServerURL = "ServerURL";
        public const string SessionActiveCookie = "SessionActiveCookie";
        public const string SessionAuthFailedReason = "SessionAuthFailedReason";
        /// <summary>
        /// Inside this class the name SessionContext refers to this constant, not to the
        /// SaaS.WebUI.SessionContext type.
        /// </summary>
        public const string SessionContext = "SessionContext";
        public const string SessionLanguageId = "SessionLanguageId";
        public const string SessionLanguagePack = "SessionLanguagePack";
        public const string SessionLanguagePackCulture = "SessionLanguagePackCulture";
        public const string SessionPerks = "SessionPerks";
        public const string SessionRole = "SessionRole";
        /// <summary>
        /// SessionTZOffset and TZOffset, like SessionTimezoneName and TimezoneName below, are
        /// separate keys and cannot be used in place of each other.
        /// </summary>
        public const string SessionTZOffset = "SessionTZOffset";
        public const string SessionTimezoneName = "SessionTimezoneName";
        public const string SessionToken = "SessionToken";
        public const string SessionUser = "SessionUser";
        public const string SessionUserLogin = "SessionUserLogin";
        public const string SessionValid = "SessionValid";
        public const string SessionVersion = "SessionVersion";
        public const string SidCookie = "SidCookie";
        public const string SkipAuthorization = "SkipAuthorization";
        public const string TZOffset = "TZOffset";
        public const string TimezoneName = "TimezoneName";
        public const string UploadTicket = "UploadTicket";
        public const string UserName = "UserName";
        public const string UserSettingsCookie = "UserSettingsCookie";
    }
}
