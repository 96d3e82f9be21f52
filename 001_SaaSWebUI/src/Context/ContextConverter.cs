/*
 * Converts between System.Web and ASP.NET Core request objects, and between the data layer's
 * session and cookie types and their web counterparts. Converting a System.Web context builds a
 * DefaultHttpContext once per request. That context is cached in the System.Web context's Items
 * together with the original, and the Core context shares those same Items through ItemsAdapter.
 * Converting back looks the original up in those Items. Clone copies a Core context shallowly, and
 * the cookie overloads copy attributes and subvalues in both directions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using DataLayer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SaaS.WebUI.Context
{
    public static class ContextConverter
    {
        /// <summary>
        /// The Core context built for a request and its System.Web source are kept under these two
        /// keys; the second lets Convert(HttpContext) find its way back.
        /// </summary>
        private const string CoreContextKey = "__SaaS.CoreHttpContext";
        private const string SystemWebContextKey = "__SaaS.SystemWebHttpContext";

        /// <summary>
        /// CurrentSystemWebContext calls this delegate on every read, so it returns the context of
        /// the request running on the calling thread.
        /// </summary>
        private static Func<System.Web.HttpContext> _currentContextProvider = () => System.Web.HttpContext.Current;

        public static System.Web.HttpContext CurrentSystemWebContext => _currentContextProvider();

        public static void Configure()
        {
            _currentContextProvider = () => System.Web.HttpContext.Current;
        }

        public static HttpContext Convert(this System.Web.HttpContext context)
        {
            if (context == null)
            {
                return null;
            }

            // A second conversion for the same request returns the same instance, so the user and
            // items set on it persist.
            var cached = context.Items[CoreContextKey] as HttpContext;
            if (cached != null)
            {
                return cached;
            }

            var core = new DefaultHttpContext();
            // Items is wrapped rather than copied, so an entry written through either context is
            // seen by the other.
            core.Items = new ItemsAdapter(context.Items);

            // If reading the request throws an HttpException, the values set so far stay and the
            // rest keep DefaultHttpContext defaults. The context is still given its user, cached
            // and returned.
            try
            {
                var request = context.Request;
                core.Request.Method = request.HttpMethod;
                core.Request.Scheme = request.Url.Scheme;
                core.Request.Host = new HostString(request.Url.Host, request.Url.Port);
                // An application at the site root has ApplicationPath "/", which becomes an empty
                // PathBase; a virtual directory such as "/app" is kept as is.
                core.Request.PathBase = new PathString(request.ApplicationPath == "/" ? string.Empty : request.ApplicationPath);
                var path = request.AppRelativeCurrentExecutionFilePath;
                // The leading '~' is removed and PathInfo is appended: "~/handler.ashx" with
                // PathInfo "/item/5" gives "/handler.ashx/item/5"; an empty path gives "/".
                core.Request.Path = new PathString(string.IsNullOrEmpty(path) ? "/" : path.TrimStart('~') + request.PathInfo);
                // Uri.Query is either empty or starts with '?', which is the form QueryString
                // accepts.
                core.Request.QueryString = new Microsoft.AspNetCore.Http.QueryString(request.Url.Query);
                foreach (string name in request.Headers.AllKeys)
                {
                    // GetValues keeps every value of a repeated header.
                    core.Request.Headers[name] = new StringValues(request.Headers.GetValues(name));
                }
                // The form is copied only for URL-encoded POSTs, and a null content type counts as
                // empty; other bodies leave the Core Form at its default.
                if (request.HttpMethod == "POST" && (request.ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    var form = new Dictionary<string, StringValues>();
                    foreach (string name in request.Form.AllKeys)
                    {
                        // A form value without a name has a null key, which a Dictionary cannot
                        // hold, so it is skipped.
                        if (name != null)
                        {
                            form[name] = new StringValues(request.Form.GetValues(name));
                        }
                    }
                    core.Request.Form = new FormCollection(form);
                }

                IPAddress remoteAddress;
                // An address that does not parse leaves RemoteIpAddress null.
                if (IPAddress.TryParse(request.UserHostAddress, out remoteAddress))
                {
                    core.Connection.RemoteIpAddress = remoteAddress;
                }
            }
            catch (System.Web.HttpException)
            {
            }

            if (context.User != null)
            {
                // A principal that is not already a ClaimsPrincipal is wrapped in one.
                core.User = context.User as ClaimsPrincipal ?? new ClaimsPrincipal(context.User);
            }

            // The context is cached only after it is built, and the source is stored beside it for
            // the reverse conversion.
            context.Items[CoreContextKey] = core;
            context.Items[SystemWebContextKey] = context;
            return core;
        }

        public static System.Web.HttpContext Convert(this HttpContext context)
        {
            if (context == null)
            {
                return null;
            }

            object original;
            // The source is found for a context made by the overload above, and for a Clone of
            // one, because Clone copies the Items entries; otherwise the ambient
            // HttpContext.Current is used, which is null outside a request.
            if (context.Items.TryGetValue(SystemWebContextKey, out original) && original is System.Web.HttpContext systemWebContext)
            {
                return systemWebContext;
            }

            return System.Web.HttpContext.Current;
        }

        public static HttpContext Convert(this System.Web.HttpContextBase context)
        {
            // Goes through ApplicationInstance.Context, so the per-request cache above applies;
            // the result is null when the context or its ApplicationInstance is null.
            return context?.ApplicationInstance?.Context.Convert();
        }

        public static HttpContext Clone(this HttpContext context)
        {
            if (context == null)
            {
                return null;
            }

            var clone = new DefaultHttpContext();
            // Items is copied into a new dictionary, so entries added to the clone do not reach
            // the original, although the stored values are shared. User and header values are
            // shared too, while the form, body and response are not copied.
            clone.Items = new Dictionary<object, object>(context.Items);
            clone.User = context.User;
            clone.Request.Method = context.Request.Method;
            clone.Request.Scheme = context.Request.Scheme;
            clone.Request.Host = context.Request.Host;
            clone.Request.PathBase = context.Request.PathBase;
            clone.Request.Path = context.Request.Path;
            clone.Request.QueryString = context.Request.QueryString;
            foreach (var header in context.Request.Headers)
            {
                clone.Request.Headers[header.Key] = header.Value;
            }

            clone.Connection.RemoteIpAddress = context.Connection.RemoteIpAddress;
            return clone;
        }

        public static HttpRequest Convert(this System.Web.HttpRequestBase request)
        {
            // Goes from the request's RequestContext to its HttpContextBase, then through the
            // overload above, and returns the converted request.
            return request?.RequestContext?.HttpContext.Convert()?.Request;
        }

        public static ServiceManager.HttpContextCore.IHttpSessionCore Convert(ISessionContext sessionContext)
        {
            return sessionContext == null ? null : new SessionContextHttpSession(sessionContext);
        }

        public static ISessionContext Convert(ISession session)
        {
            if (session == null)
            {
                return null;
            }

            // The session argument only decides whether the result is null; the context itself is
            // built from the current System.Web context after it is converted to Core.
            return new SaaS.WebUI.SessionContext(Convert(CurrentSystemWebContext));
        }

        public static System.Web.HttpCookie Convert(this DataLayer.HttpCookie cookie)
        {
            if (cookie == null)
            {
                return null;
            }

            // Only name, value, Secure, HttpOnly, Path and Expires are copied, together with the
            // subvalues below.
            var result = new System.Web.HttpCookie(cookie.Name, cookie.Value)
            {
                Secure = cookie.Secure,
                HttpOnly = cookie.HttpOnly,
                Path = cookie.Path,
                Expires = cookie.Expires
            };
            if (cookie.Values != null)
            {
                foreach (var pair in cookie.Values)
                {
                    // Each subvalue is stored as its string form.
                    result.Values[pair.Key] = pair.Value.ToString();
                }
            }

            return result;
        }

        public static DataLayer.HttpCookie Convert(this System.Web.HttpCookie cookie)
        {
            if (cookie == null)
            {
                return null;
            }

            var result = new DataLayer.HttpCookie(cookie.Name, cookie.Value)
            {
                Secure = cookie.Secure,
                HttpOnly = cookie.HttpOnly,
                Path = cookie.Path,
                Expires = cookie.Expires
            };
            // Subvalues are copied only when the cookie has named keys, and null keys are skipped.
            if (cookie.HasKeys)
            {
                foreach (string key in cookie.Values.AllKeys.Where(k => k != null))
                {
                    result.Values[key] = cookie.Values[key];
                }
            }

            return result;
        }

        public static List<DataLayer.HttpCookie> Convert(this List<System.Web.HttpCookie> cookies)
        {
            // A null list gives null, and a null cookie in the list becomes a null entry through
            // Convert.
            return cookies?.Select(c => c.Convert()).ToList();
        }

        public static List<System.Web.HttpCookie> Convert(this List<DataLayer.HttpCookie> cookies)
        {
            return cookies?.Select(c => c.Convert()).ToList();
        }

        /// <summary>
        /// A live generic view over the non-generic Items dictionary; Keys and Values are snapshots
        /// copied each time they are read.
        /// </summary>
        private sealed class ItemsAdapter : IDictionary<object, object>
        {
            private readonly IDictionary _items;

            public ItemsAdapter(IDictionary items)
            {
                _items = items;
            }

            public object this[object key]
            {
                // A missing key returns whatever the wrapped IDictionary returns, usually null,
                // instead of throwing KeyNotFoundException.
                get { return _items[key]; }
                set { _items[key] = value; }
            }

            public ICollection<object> Keys => _items.Keys.Cast<object>().ToList();

            public ICollection<object> Values => _items.Values.Cast<object>().ToList();

            public int Count => _items.Count;

            public bool IsReadOnly => _items.IsReadOnly;

            public void Add(object key, object value)
            {
                _items.Add(key, value);
            }

            public void Add(KeyValuePair<object, object> item)
            {
                _items.Add(item.Key, item.Value);
            }

            public void Clear()
            {
                _items.Clear();
            }

            public bool Contains(KeyValuePair<object, object> item)
            {
                // The values are compared with object.Equals, so boxed values match by value.
                return _items.Contains(item.Key) && Equals(_items[item.Key], item.Value);
            }

            public bool ContainsKey(object key)
            {
                return _items.Contains(key);
            }

            public void CopyTo(KeyValuePair<object, object>[] array, int arrayIndex)
            {
                foreach (var pair in this)
                {
                    array[arrayIndex++] = pair;
                }
            }

            public IEnumerator<KeyValuePair<object, object>> GetEnumerator()
            {
                foreach (DictionaryEntry entry in _items)
                {
                    yield return new KeyValuePair<object, object>(entry.Key, entry.Value);
                }
            }

            public bool Remove(object key)
            {
                // The key is checked first because the non-generic Remove returns nothing, and
                // this method must report whether an entry was removed.
                if (!_items.Contains(key))
                {
                    return false;
                }

                _items.Remove(key);
                return true;
            }

            public bool Remove(KeyValuePair<object, object> item)
            {
                return Contains(item) && Remove(item.Key);
            }

            public bool TryGetValue(object key, out object value)
            {
                if (_items.Contains(key))
                {
                    value = _items[key];
                    return true;
                }

                value = null;
                return false;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
