/*
 * Answers ISessionContext queries from the claims of a ClaimsPrincipal. The one-argument
 * constructor has no user, so claim-based answers fall to null or their defaults and only
 * ApplicationID has a value. The other constructor reads the application id from tenant_id, and
 * the language id and pack it receives override the matching claims.
 */
using System;
using System.Security.Claims;
using DataLayer;

namespace Uno.Authentication.CentralConfigSession
{
    /// <summary>
    /// A session context read from the claims of the identity issued by the identity server.
    /// </summary>
    public class SessionContext : ISessionContext
    {
        private readonly ClaimsPrincipal _user;
        private readonly string _applicationId;
        private readonly string _languageId;
        private readonly string _languagePack;

        public SessionContext(string applicationId)
        {
            // Null becomes empty, so ApplicationID never returns null.
            _applicationId = applicationId ?? string.Empty;
        }

        public SessionContext(ClaimsPrincipal user, string languageId, string languagePack)
        {
            _user = user;
            _languageId = languageId;
            _languagePack = languagePack;
            _applicationId = Claim("tenant_id") ?? string.Empty;
        }

        /// <summary>
        /// First claim of that type, or null when it is absent or no user was given.
        /// </summary>
        private string Claim(string type)
        {
            return _user?.FindFirst(type)?.Value;
        }

        public string LoginID() => Claim("loginId");

        public string ApplicationID() => _applicationId;

        public string CurrentRole() => Claim("role");

        public string StagingAreaID() => null;

        public string SessionId() => Claim("HeatSessionId");

        public string SessionKey() => Claim("HeatSessionKey");

        public string SessionExpire() => Claim("exp");

        public int SessionTZOffset()
        {
            int offset;
            // A missing or non-numeric offset reads as 0, e.g. "-300" gives -300 and "abc" gives
            // 0.
            return int.TryParse(Claim("HeatTimezoneOffset"), out offset) ? offset : 0;
        }

        public string LanguageId() => _languageId ?? Claim("HeatLanguageId");

        public string NativeLanguageId() => Claim("HeatNativeLanguageId") ?? "en-US";

        public string DefaultLanguagePack() => Claim("HeatDefaultLanguagePack");

        public string LanguagePack() => _languagePack ?? Claim("HeatLanguagePack");

        /// <summary>
        /// Case-insensitive; when neither pack is known, both are null and the result is true.
        /// </summary>
        public bool IsDefaultLanguagePack() => string.Equals(LanguagePack(), DefaultLanguagePack(), StringComparison.OrdinalIgnoreCase);

        public string ServerURL() => null;

        public string SurveyURL() => null;

        public SessionPerks SessionPerks() => default(SessionPerks);

        public string SsoLoginId() => Claim("sub");

        public string AuthProviderName() => Claim("idp");

        public string SsoSessionIndex() => Claim("sid");

        /// <summary>
        /// A missing claim is looked up as Etc/UTC, and any name whose lookup returns null falls
        /// back to UTC.
        /// </summary>
        public TimeZoneInfo Timezone() => DateTimeConversions.GetTimeZoneInfo(TimezoneName()) ?? TimeZoneInfo.Utc;

        public string TimezoneName() => Claim("HeatTimezoneName") ?? "Etc/UTC";

        public string Host() => null;

        public Microsoft.AspNetCore.Http.HttpContext GetHttpContext() => null;
    }
}
