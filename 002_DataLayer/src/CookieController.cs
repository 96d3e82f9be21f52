using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using DataLayer.ServerUtils;

namespace DataLayer
{
    [Obsolete("Use the cookie manager injected into service instead of this static class")]
    public static class CookieController
    {
        static IHttpContextAccessor _httpContextAccessor = null;

        public static void SetHttpContextAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        static Dictionary<string, CookieFlags> CookieFlagMapping = new Dictionary<string, CookieFlags>(StringComparer.OrdinalIgnoreCase);

        [Flags]
        enum CookieFlags
        {
            Default = 0,
            HttpOnly = 0x02,
            Secure = 0x04,
            IsCorsEnabled = 0x08
        };

        internal static void SetCookieFlagMapping()
        {
            CookieFlagMapping = new Dictionary<string, CookieFlags>(StringComparer.OrdinalIgnoreCase);
        }
        public static void RegisterSecureCookie(string cookieName, bool isSecure)
        {
            RegisterSecureCookie(cookieName, isSecure, false);
        }

        public static void RegisterSecureCookie(string cookieName, bool isSecure, bool isCorsEnabled)
        {
            var flags = CookieFlags.HttpOnly;
            if (isSecure) flags |= CookieFlags.Secure;
            if (isCorsEnabled) flags |= CookieFlags.IsCorsEnabled;
            RegisterCookie(cookieName, flags);
        }

        public static void RegisterScriptCookie(string cookieName, bool isSecure)
        {
            var flags = CookieFlags.Default;
            if (isSecure) flags |= CookieFlags.Secure;
            RegisterCookie(cookieName, flags);
        }

        private static void RegisterCookie(string cookieName, CookieFlags flags)
        {
            CookieFlagMapping[cookieName] = flags;
        }

        public static HttpCookie CreateCookie(string name, string value = null, string appPath = null, DateTime? expires = new DateTime?())
        {
            var cookie = new HttpCookie(name, value);
            if (appPath != null)
            {
                cookie.Path = appPath;
            }
        
            if (expires != null)
            {
                cookie.Expires = expires.Value;
            }

            if (cookie.Values == null)
                cookie.Values = new HeaderDictionary(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>());

            return cookie;
        }

        public static void EnsureCookieFlags(HttpCookie cookie)
        {
            CookieFlags flags;
            if (!CookieFlagMapping.TryGetValue(cookie.Name, out flags))
            {
                throw new InvalidOperationException(S._S("Unregistered cookie: {0}. Cookie should be registered with RegisterSecureCookie/RegisterScriptCookie calls.", cookie.Name));
            }
            if ((flags & CookieFlags.HttpOnly) == CookieFlags.HttpOnly)
            {
                cookie.HttpOnly = true;
            }
            if ((flags & CookieFlags.Secure) == CookieFlags.Secure)
            {
                cookie.Secure = true;
            }
        }

        public static HttpCookie GetCookie(IRequestCookieCollection coll, string name)
        {
            return string.IsNullOrEmpty(name) || coll == null || !coll.ContainsKey(name) ? 
            null : CreateCookie(name, coll[name]);
        }
        
        public static string GetCookieValue(IRequestCookieCollection coll, string name)
        {
            HttpCookie cookie = GetCookie(coll, name);
            return cookie is null ? null : cookie.Value;
        }

        public static HttpCookie GetCookie(List<HttpCookie> cookies, string name)
        {
            return string.IsNullOrEmpty(name) || cookies == null ? null :
                cookies.Where(r => string.Compare(r.Name, name, true) == 0).LastOrDefault();
        }

        public static HttpCookie AddCookie(List<HttpCookie> cookies, HttpCookie cookie)
        {
            if (cookie == null)
                return cookie;

            if (string.IsNullOrEmpty(cookie.Name))
                throw new ArgumentException();

            cookies.RemoveAll(x => string.Compare(x.Name, cookie.Name, true) == 0);
            cookies.Add(cookie);
            EnsureCookieFlags(cookie);
            return cookie;
        }

        public static HttpCookie AddCookie(List<HttpCookie> cookies, string name, string value, string appPath = null, DateTime? expires = new DateTime?())
        {
            return AddCookie(cookies, CreateCookie(name, value, appPath, expires));
        }

        public static HttpCookie UpdateCookie(List<HttpCookie> cookies, string name, string value, string appPath = null, DateTime? expires = new DateTime?())
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException();

            var cookie = cookies.Where(r => string.Compare(r.Name, name, true) == 0).LastOrDefault();
            if (cookie == null)
            {
                cookie = CreateCookie(name, value, appPath, expires);
                cookies.Add(cookie);
                EnsureCookieFlags(cookie);
            }
            else
            {
                cookies.RemoveAll(x => string.Compare(x.Name, cookie.Name, true) == 0); 
                cookies.Add(cookie);
                cookie.Value = value;
                if (appPath != null)
                {
                    cookie.Path = appPath;
                }
                if (expires != null)
                {
                    cookie.Expires = expires.Value;
                }
                EnsureCookieFlags(cookie);
            }
            return cookie;
        }

        public static HttpCookie RemoveCookie(List<HttpCookie> cookies, string name)
        {
            if (string.IsNullOrEmpty(name) || cookies == null)
                return null;

            HttpCookie removed = null;

            for (int i = cookies.Count - 1; i >= 0; i--)
            {
                if (string.Compare(cookies[i].Name, name, true) == 0)
                {
                    removed = cookies[i];
                    cookies.RemoveAt(i);
                    break;
                }
            }

            return removed;
        }

        public static void ClearCookie(String name, String appPath, List<HttpCookie> cookies)
        {
            AddCookie(cookies, CreateCookie(name, null, appPath, DateTime.UtcNow.AddDays(-2)));
        }
    }
}
