/*
 * Carries the settings of one SSO login through a URL query string and back. ToQueryString writes
 * each present value as name=URL-encoded value, in a fixed order and joined by '&'.
 * FromQueryString (a System.Web NameValueCollection) and Create (an ASP.NET Core request) both
 * read through FromValues, so the name constants are the only link between the writer and the
 * readers. Flags are written only when true, and a missing or non-numeric timezone offset reads
 * back as 0.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using HttpUtility = System.Web.HttpUtility;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso
{
    public class SsoLoginParameters
    {
        /// <summary>
        /// Query parameter names shared by ToQueryString and FromValues; renaming one changes both
        /// sides, so query strings written under the old name no longer read back.
        /// </summary>
        private const string AppIdParam = "appId";
        private const string TimezoneOffsetParam = "tzOffset";
        private const string TimezoneNameParam = "tzName";
        private const string AppPathParam = "appPath";
        private const string SaaSLoginIdParam = "saasLoginId";
        private const string LoginIdParam = "ssoLoginId";
        private const string ProviderNameParam = "providerName";
        private const string ReturnUrlParam = "returnUrl";
        private const string IdpInitiatedParam = "idpInitiated";
        private const string SaaSRoleParam = "role";
        private const string SessionRenewalParam = "sessionRenewal";
        private const string DebugModeParam = "debug";

        public SsoLoginParameters(string appId, int timezoneOffset, string timezoneName, string appPath, string saasLoginId,
            SsoLogin authInfo, string returnUrl, bool idpInitiatedLogin, string saasRole, bool isSessionRenewal, bool isDebugMode = false)
        {
            AppId = appId;
            TimezoneOffset = timezoneOffset;
            TimezoneName = timezoneName;
            AppPath = appPath;
            SaaSLoginId = saasLoginId;
            AuthInfo = authInfo;
            ReturnUrl = returnUrl;
            IdpInitiatedLogin = idpInitiatedLogin;
            SaaSRole = saasRole;
            IsSessionRenewal = isSessionRenewal;
            IsDebugMode = isDebugMode;
        }

        public string AppId { get; private set; }

        public int TimezoneOffset { get; private set; }

        public string TimezoneName { get; private set; }

        public string AppPath { get; private set; }

        public string SaaSLoginId { get; private set; }

        public SsoLogin AuthInfo { get; private set; }

        /// <summary>
        /// This is the only property with a public setter, so ReturnUrl can be replaced after
        /// construction, before ToQueryString is called again.
        /// </summary>
        public string ReturnUrl { get; set; }

        public bool IdpInitiatedLogin { get; private set; }

        public string SaaSRole { get; private set; }

        public bool IsSessionRenewal { get; private set; }

        public bool IsDebugMode { get; private set; }

        /// <summary>
        /// Null values are skipped but TimezoneOffset is always written; for AppId "a b", offset
        /// -60, every other string null and every flag false, the result is
        /// "appId=a+b&amp;tzOffset=-60".
        /// </summary>
        public string ToQueryString()
        {
            var builder = new StringBuilder();
            Append(builder, AppIdParam, AppId);
            Append(builder, TimezoneOffsetParam, TimezoneOffset.ToString(CultureInfo.InvariantCulture));
            Append(builder, TimezoneNameParam, TimezoneName);
            Append(builder, AppPathParam, AppPath);
            Append(builder, SaaSLoginIdParam, SaaSLoginId);
            // With no AuthInfo, neither ssoLoginId nor providerName is written, and FromValues
            // then rebuilds AuthInfo as null.
            if (AuthInfo != null)
            {
                Append(builder, LoginIdParam, AuthInfo.LoginId);
                Append(builder, ProviderNameParam, AuthInfo.ProviderName);
            }
            Append(builder, ReturnUrlParam, ReturnUrl);
            // A false flag passes null and is left out, which FromValues reads back as false, so
            // only the true value ever appears.
            Append(builder, IdpInitiatedParam, IdpInitiatedLogin ? bool.TrueString : null);
            Append(builder, SaaSRoleParam, SaaSRole);
            Append(builder, SessionRenewalParam, IsSessionRenewal ? bool.TrueString : null);
            Append(builder, DebugModeParam, IsDebugMode ? bool.TrueString : null);
            return builder.ToString();
        }

        public override string ToString()
        {
            return ToQueryString();
        }

        public static SsoLoginParameters FromQueryString(NameValueCollection query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // A missing name yields null from the collection, which FromValues treats as absent.
            return FromValues(name => query[name]);
        }

        public static SsoLoginParameters Create(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var query = context.Request.Query;
            // The ContainsKey check hands FromValues null for a missing parameter, as the
            // NameValueCollection path does; several values under one name come back joined with
            // commas by StringValues.ToString.
            return FromValues(name => query.ContainsKey(name) ? query[name].ToString() : null);
        }

        private static SsoLoginParameters FromValues(Func<string, string> get)
        {
            // A failed parse leaves offset at 0, so "abc" and a missing value both give 0.
            int.TryParse(get(TimezoneOffsetParam), NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset);
            var loginId = get(LoginIdParam);
            var providerName = get(ProviderNameParam);
            // Either value alone is enough to build an SsoLogin, whose other member is then null.
            SsoLogin authInfo = loginId == null && providerName == null ? null : new SsoLogin(loginId, providerName);

            return new SsoLoginParameters(get(AppIdParam), offset, get(TimezoneNameParam), get(AppPathParam), get(SaaSLoginIdParam),
                authInfo, get(ReturnUrlParam), IsTrue(get(IdpInitiatedParam)), get(SaaSRoleParam), IsTrue(get(SessionRenewalParam)), IsTrue(get(DebugModeParam)));
        }

        private static bool IsTrue(string value)
        {
            // bool.TryParse ignores case and surrounding white space, so "true" and " TRUE " count
            // as true, while "1", "yes" or null give false.
            return bool.TryParse(value, out bool result) && result;
        }

        private static void Append(StringBuilder builder, string name, string value)
        {
            // Only null is skipped; an empty string is still written as "name=".
            if (value == null)
            {
                return;
            }

            // The separator goes only between pairs, so the result never starts with '&'.
            if (builder.Length > 0)
            {
                builder.Append('&');
            }

            builder.Append(name).Append('=').Append(HttpUtility.UrlEncode(value));
        }
    }
}
