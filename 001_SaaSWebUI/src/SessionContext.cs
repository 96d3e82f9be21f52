/*
 * Holds one request's session state: the signed-in SessionInfo, the HttpContext, the chosen
 * language and pack, and a case-insensitive bag of additional data. The HttpContext constructor
 * reuses a context that CopyToDictionary already stored in the request's Items; otherwise it
 * resolves the session from the sid cookie. The other constructors take a SessionInfo directly or
 * copy another context. Session accessors return null or a default when there is no session, and
 * tenant and server URL then fall back to Items. Language accessors fall back to the configured
 * defaults when nothing is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DataLayer;
using Microsoft.AspNetCore.Http;
using SaaS.Localization.Infrastructure;

namespace SaaS.WebUI
{
    public class SessionContext : ISessionContextEx, SaaS.WebUI.Context.IChangeRoleSessionContext, ICloneable
    {
        /// <summary>
        /// Key under which StartCodeTag records the latest tag in _additionalData, so CopyFrom
        /// carries it to copies and ClearAdditionalData can remove it.
        /// </summary>
        private const string LimitedByTagKey = "LimitedByTag";

        /// <summary>
        /// Tags started and not yet ended, compared ignoring case. CopyFrom does not copy them, so
        /// a copy starts with none.
        /// </summary>
        private readonly HashSet<string> _activeCodeTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys of _additionalData that survive ClearAdditionalData(false); CopyFrom does not copy
        /// them either.
        /// </summary>
        private readonly HashSet<string> _persistentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpContext _httpContext;
        private SessionInfo _sessionInfo;
        private string _languageId;
        private string _languagePack;

        public SessionContext(HttpContext httpContext)
        {
            _httpContext = httpContext;

            // A context already stored in Items for this request wins: its session, language and
            // additional data are copied and the cookie is not read. _httpContext is set just
            // above because CopyFrom does not take it.
            var existing = httpContext?.Items[ContextConst.SessionContext] as SessionContext;
            if (existing != null)
            {
                CopyFrom(existing);
                return;
            }

            var sid = httpContext?.Request.Cookies[ContextConst.SidCookie];
            if (!string.IsNullOrEmpty(sid))
            {
                // A cookie that fails to parse leaves the session null, just as a missing cookie
                // or an unknown session does.
                var key = DataLayer.SessionKey.Parse(sid);
                if (key != null)
                {
                    _sessionInfo = SessionInfo.Get(key.TenantID, key.SessionID);
                }
            }

            if (_sessionInfo == null)
            {
                Services.SecurityController.TenantConnectionParams(ApplicationID()); // before sign-in: the request's tenant database
            }

            // Only reached when no stored context was found; null values here make LanguageId and
            // LanguagePack use the configured defaults.
            _languageId = httpContext?.Items[ContextConst.SessionLanguageId] as string;
            _languagePack = httpContext?.Items[ContextConst.SessionLanguagePack] as string;
        }

        public SessionContext(SessionInfo sessionInfo)
            : this(sessionInfo, null, null, null)
        {
        }

        public SessionContext(SessionInfo sessionInfo, HttpContext httpContext)
            : this(sessionInfo, httpContext?.Items[ContextConst.SessionLanguageId] as string, httpContext?.Items[ContextConst.SessionLanguagePack] as string, httpContext)
        {
        }

        /// <summary>
        /// Stores the arguments as given; any null makes the matching accessor fall back.
        /// </summary>
        public SessionContext(SessionInfo sessionInfo, string languageId, string languagePack, HttpContext httpContext)
        {
            _sessionInfo = sessionInfo;
            _languageId = languageId;
            _languagePack = languagePack;
            _httpContext = httpContext;
        }

        /// <summary>
        /// Takes language and HttpContext from the previous context but not its additional data or
        /// code tags. A null previous gives a context holding only the session.
        /// </summary>
        public SessionContext(SessionInfo sessionInfo, SessionContext previous)
            : this(sessionInfo, previous?._languageId, previous?._languagePack, previous?._httpContext)
        {
        }

        /// <summary>
        /// Another SessionContext is copied through CopyFrom, which does not set the HttpContext,
        /// so Host and GetHttpContext return null on such a copy. Any other implementation has its
        /// session re-fetched by tenant and session id. A null source leaves every field at its
        /// default.
        /// </summary>
        public SessionContext(ISessionContext source)
        {
            var other = source as SessionContext;
            if (other != null)
            {
                CopyFrom(other);
                return;
            }

            if (source != null)
            {
                _sessionInfo = SessionInfo.Get(source.ApplicationID(), source.SessionId());
                _languageId = source.LanguageId();
                _languagePack = source.LanguagePack();
                _httpContext = source.GetHttpContext();
            }
        }

        /// <summary>
        /// The SessionInfo reference is shared, so ChangeRole on a copy also changes the role its
        /// source reports. Additional-data entries are copied into this context's own dictionary,
        /// with values shared by reference.
        /// </summary>
        private void CopyFrom(SessionContext other)
        {
            _sessionInfo = other._sessionInfo;
            _languageId = other._languageId;
            _languagePack = other._languagePack;
            foreach (var pair in other._additionalData)
            {
                _additionalData[pair.Key] = pair.Value;
            }
        }

        public static SessionContext Clone(ISessionContext source)
        {
            return new SessionContext(source);
        }

        object ICloneable.Clone()
        {
            return new SessionContext(this);
        }

        /// <summary>
        /// Null arguments do nothing. The context itself goes under the SessionContext key, which
        /// the HttpContext constructor looks for, next to scalar snapshots that do not follow later
        /// changes such as ChangeRole.
        /// </summary>
        public static void CopyToDictionary(SessionContext sessionContext, IDictionary items)
        {
            if (sessionContext == null || items == null)
            {
                return;
            }

            items[ContextConst.SessionContext] = sessionContext;
            items[ContextConst.ApplicationId] = sessionContext.ApplicationID();
            items[ContextConst.SessionUser] = sessionContext.LoginID();
            items[ContextConst.SessionRole] = sessionContext.CurrentRole();
            items[ContextConst.SessionToken] = sessionContext.SessionId();
            items[ContextConst.SessionPerks] = sessionContext.SessionPerks();
            items[ContextConst.SessionTimezoneName] = sessionContext.TimezoneName();
            items[ContextConst.SessionTZOffset] = sessionContext.SessionTZOffset();
            items[ContextConst.SessionLanguageId] = sessionContext.LanguageId();
            items[ContextConst.SessionLanguagePack] = sessionContext.LanguagePack();
        }

        public SessionInfo GetSessionInfo()
        {
            return _sessionInfo;
        }

        public void SetLanguage(string languageId)
        {
            SetLanguage(languageId, null);
        }

        /// <summary>
        /// An empty pack defaults to the language id itself, so SetLanguage("de") sets both
        /// language and pack to "de".
        /// </summary>
        public void SetLanguage(string languageId, string languagePack)
        {
            _languageId = languageId;
            _languagePack = string.IsNullOrEmpty(languagePack) ? languageId : languagePack;
        }

        /// <summary>
        /// Additional data is checked first, then the request's Items; Convert.ToString turns a
        /// null value into an empty string.
        /// </summary>
        public string GetSessionValue(string key)
        {
            object value;
            if (_additionalData.TryGetValue(key, out value))
            {
                return Convert.ToString(value);
            }

            return Convert.ToString(_httpContext?.Items[key]);
        }

        public string LoginID()
        {
            return _sessionInfo?.LoginId;
        }

        public string ApplicationID()
        {
            // Before sign-in there is no SessionInfo, so the tenant comes from the request's
            // Items.
            return _sessionInfo?.TenantId ?? _httpContext?.Items[ContextConst.ApplicationId] as string;
        }

        public string CurrentRole()
        {
            return _sessionInfo?.KeyInfo?.Role;
        }

        /// <summary>
        /// Does nothing when there is no session or key info.
        /// </summary>
        public void ChangeRole(string role)
        {
            if (_sessionInfo?.KeyInfo != null)
            {
                _sessionInfo.KeyInfo.Role = role;
            }
        }

        [Obsolete("StagingAreaID is not used.")]
        public string StagingAreaID()
        {
            return string.Empty;
        }

        public string SessionId()
        {
            return _sessionInfo?.SessionId;
        }

        public string SessionKey()
        {
            return _sessionInfo?.GetSessionKey().ToString();
        }

        /// <summary>
        /// Returns the expiration in the round-trip ISO 8601 format, or null without session or key
        /// info.
        /// </summary>
        public string SessionExpire()
        {
            return _sessionInfo?.KeyInfo?.Expiration.ToString("o");
        }

        /// <summary>
        /// Returns 0 without session or key info.
        /// </summary>
        public int SessionTZOffset()
        {
            return _sessionInfo?.KeyInfo?.TZOffset ?? 0;
        }

        public string LanguageId()
        {
            return string.IsNullOrEmpty(_languageId) ? LocalizationInstance.LanguageConfiguration.DefaultLanguage : _languageId;
        }

        public string NativeLanguageId()
        {
            return LanguageId();
        }

        public string DefaultLanguagePack()
        {
            return LocalizationInstance.LanguageConfiguration.DefaultLanguagePack;
        }

        public string LanguagePack()
        {
            return string.IsNullOrEmpty(_languagePack) ? DefaultLanguagePack() : _languagePack;
        }

        /// <summary>
        /// Compares the effective pack, ignoring case, so an unset pack counts as the default.
        /// </summary>
        public bool IsDefaultLanguagePack()
        {
            return string.Equals(LanguagePack(), DefaultLanguagePack(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears only the pack, so LanguagePack falls back to the configured default while
        /// LanguageId is unchanged.
        /// </summary>
        public void ResetLanguagePack()
        {
            _languagePack = null;
        }

        public string ServerURL()
        {
            return _sessionInfo?.ServerUrl ?? _httpContext?.Items[ContextConst.ServerURL] as string;
        }

        public string SurveyURL()
        {
            return ServerURL();
        }

        public SessionPerks SessionPerks()
        {
            // Casts the raw perks value to SessionPerks; no session or key info gives the value 0.
            return (SessionPerks)(_sessionInfo?.KeyInfo?.Perks ?? 0);
        }

        public string SsoLoginId()
        {
            return _sessionInfo?.KeyInfo?.SsoLoginId;
        }

        public string AuthProviderName()
        {
            return _sessionInfo?.KeyInfo?.AuthProviderName;
        }

        public string SsoSessionIndex()
        {
            return _sessionInfo?.KeyInfo?.SsoSessionIndex;
        }

        /// <summary>
        /// Falls back to UTC both when no timezone name is stored and when the system does not know
        /// the id.
        /// </summary>
        public TimeZoneInfo Timezone()
        {
            var name = TimezoneName();
            if (string.IsNullOrEmpty(name))
            {
                return TimeZoneInfo.Utc;
            }

            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(name);
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.Utc;
            }
        }

        public string TimezoneName()
        {
            return _sessionInfo?.KeyInfo?.Timezone;
        }

        public string Host()
        {
            return _httpContext?.Request.Host.Value;
        }

        public HttpContext GetHttpContext()
        {
            return _httpContext;
        }

        public string BuildVersion()
        {
            return _sessionInfo?.KeyInfo?.BuildVersion;
        }

        public Dictionary<string, object> AdditionalData()
        {
            return _additionalData;
        }

        /// <summary>
        /// Passing isPersistent false for an existing persistent key also drops its persistence, so
        /// the next ClearAdditionalData(false) removes it.
        /// </summary>
        public void SetAdditionalData(string key, object value, bool isPersistent)
        {
            _additionalData[key] = value;
            if (isPersistent)
            {
                _persistentKeys.Add(key);
            }
            else
            {
                _persistentKeys.Remove(key);
            }
        }

        /// <summary>
        /// With includePersistent false, only non-persistent entries go: with A persistent and B
        /// not, just A remains. The keys are copied to a list before removing. The LimitedByTag
        /// entry is removed unless it was marked persistent.
        /// </summary>
        public void ClearAdditionalData(bool includePersistent = true)
        {
            if (includePersistent)
            {
                _additionalData.Clear();
                _persistentKeys.Clear();
                return;
            }

            var keys = new List<string>(_additionalData.Keys);
            foreach (var key in keys)
            {
                if (!_persistentKeys.Contains(key))
                {
                    _additionalData.Remove(key);
                }
            }
        }

        /// <summary>
        /// Values in the request's Items take precedence. If either is a string, the language comes
        /// from Items or stays as LanguageId returns it, and a missing pack follows the language.
        /// Otherwise a non-empty culture cookie sets both; with neither, nothing changes.
        /// </summary>
        public void SetLanguagePack(HttpRequest request)
        {
            var items = request?.HttpContext?.Items;
            if (items == null)
            {
                return;
            }

            object languageId;
            object languagePack;
            items.TryGetValue(ContextConst.SessionLanguageId, out languageId);
            items.TryGetValue(ContextConst.SessionLanguagePack, out languagePack);
            if (languageId is string || languagePack is string)
            {
                SetLanguage(languageId as string ?? LanguageId(), languagePack as string);
                return;
            }

            var culture = request.Cookies[ContextConst.CultureCookie];
            if (!string.IsNullOrEmpty(culture))
            {
                SetLanguage(culture, culture);
            }
        }

        /// <summary>
        /// Besides adding the tag to the active set, records it as LimitedByTag. EndCodeTag only
        /// removes it from the set, so LimitedByTag keeps reporting the last started tag until it
        /// is overwritten or cleared.
        /// </summary>
        public void StartCodeTag(string tag)
        {
            _activeCodeTags.Add(tag);
            _additionalData[LimitedByTagKey] = tag;
        }

        public void EndCodeTag(string tag)
        {
            _activeCodeTags.Remove(tag);
        }

        public string LimitedByTag()
        {
            object tag;
            return _additionalData.TryGetValue(LimitedByTagKey, out tag) ? tag as string : null;
        }

        /// <summary>
        /// A null or empty tag is never active, and matching ignores case.
        /// </summary>
        public bool IsUnderTag(string tag)
        {
            return !string.IsNullOrEmpty(tag) && _activeCodeTags.Contains(tag);
        }
    }
}
