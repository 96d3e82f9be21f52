/*
 * Exposes per-request values that earlier code stored in HttpContext.Items. Most of them fall back
 * to the session context and then to an empty string. Every property reads the items again on each
 * access; nothing is cached.
 */
using System.Collections.Generic;
using DataLayer;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
    public class CurrentRequest
    {
        private const string SelfServiceRoleItem = "SelfServiceRole";
        private const string SendCookiesItem = "_SEND_COOKIES_";

        public CurrentRequest(HttpRequest request)
        {
            Request = request;
        }

        public HttpRequest Request { get; }

        /// <summary>
        /// The cast returns null when the item is missing or holds another type.
        /// </summary>
        public ISessionContext SessionContext => GetItem(ContextConst.SessionContext) as ISessionContext;

        /// <summary>
        /// Only the presence of a token item is tested here; its value is not checked.
        /// </summary>
        public bool IsAuthorized => GetItem(ContextConst.SessionToken) != null;

        public string ApplicationId => GetItem(ContextConst.ApplicationId) as string ?? SessionContext?.ApplicationID();

        public string AppRole => GetItem(ContextConst.SessionRole) as string ?? SessionContext?.CurrentRole() ?? string.Empty;

        public string SessionLanguageId => GetItem(ContextConst.SessionLanguageId) as string ?? SessionContext?.LanguageId() ?? string.Empty;

        public string AppUser => GetItem(ContextConst.SessionUser) as string ?? SessionContext?.LoginID() ?? string.Empty;

        /// <summary>
        /// True only when the role is set directly in the items, not when it comes from the session
        /// context.
        /// </summary>
        public bool AppRoleApplied => !string.IsNullOrEmpty(GetItem(ContextConst.SessionRole) as string);

        /// <summary>
        /// Without a stored path, "~/" is resolved against the request.
        /// </summary>
        public string AppPath => GetItem(ContextConst.ApplicationPath) as string ?? UrlResolver.ResolveUrl(Request, "~/");

        public string CultureOverride => GetItem(ContextConst.CultureOverride) as string;

        /// <summary>
        /// A stored SessionPerks enum wins. Otherwise the session context's perks are used, or None
        /// when there is no context.
        /// </summary>
        public int SessionPerks => GetItem(ContextConst.SessionPerks) is SessionPerks perks ? (int)perks : (int)(SessionContext?.SessionPerks() ?? DataLayer.SessionPerks.None);

        /// <summary>
        /// The stored list holds System.Web cookies, which are converted on each read. Each call
        /// returns a new list, so adding to the result changes nothing that is stored.
        /// </summary>
        public List<DataLayer.HttpCookie> SendCookies => (GetItem(SendCookiesItem) as List<System.Web.HttpCookie>)?.Convert() ?? new List<DataLayer.HttpCookie>();

        public bool SelfServiceRole => GetItem(SelfServiceRoleItem) as bool? ?? false;

        private object GetItem(string key)
        {
            object value = null;
            // A null request or context leaves value null instead of throwing.
            Request?.HttpContext?.Items.TryGetValue(key, out value);
            return value;
        }
    }
}
