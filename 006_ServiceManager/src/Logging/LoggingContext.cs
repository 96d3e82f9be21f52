/*
 * Collects tenant, session, login, role and an optional reference id, and renders them as a
 * bracketed text prefix. The factories read from a session context, loose parameters, a
 * trusted-agent tenant, a classic ASP.NET request or an ASP.NET Core request. Every path ends in
 * the five-argument constructor, which puts SystemLog in place of a missing tenant.
 */
using System;
using System.Web;
using DataLayer;

namespace ServiceManager.Logging
{
    public class LoggingContext
    {
        public const string SystemLog = "SystemLog";

        public LoggingContext()
            : this(SystemLog)
        {
        }

        public LoggingContext(string tenantId)
            : this(tenantId, null, null, null, null)
        {
        }

        public LoggingContext(string tenantId, string sessionId, string loginId, string role, string referenceId)
        {
            // A null or empty tenant becomes SystemLog, so TenantId is never empty; for example,
            // new LoggingContext("") gives TenantId SystemLog.
            TenantId = string.IsNullOrEmpty(tenantId) ? SystemLog : tenantId;
            SessionId = sessionId;
            LoginId = loginId;
            Role = role;
            ReferenceId = referenceId;
        }

        public string TenantId { get; private set; }

        public string SessionId { get; private set; }

        public string LoginId { get; private set; }

        public string Role { get; private set; }

        public string ReferenceId { get; private set; }

        /// <summary>
        /// Stays false except when the context is built by FromTrustedAgentContext.
        /// </summary>
        public bool IsTrustedAgent { get; private set; }

        public static LoggingContext FromSessionContext(ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
                return new LoggingContext();
            }

            // ApplicationID serves as the tenant, and no reference id is taken from a session.
            return new LoggingContext(sessionContext.ApplicationID(), sessionContext.SessionId(), sessionContext.LoginID(), sessionContext.CurrentRole(), null);
        }

        public static LoggingContext FromParameters(string tenantId = null, string loginId = null, string role = null, string sessionId = null,
            string isoId = null, string deviceId = null, string requestId = null)
        {
            // string.Join treats null as empty, so device "d1" with no request gives "d1 ",
            // trimmed to "d1", while two nulls give a blank that becomes null below.
            string referenceId = string.Join(" ", new[] { deviceId, requestId }).Trim();
            // The tenant falls back to isoId, and when that is empty too, to SystemLog in the
            // constructor.
            return new LoggingContext(string.IsNullOrEmpty(tenantId) ? isoId : tenantId, sessionId, loginId, role,
                referenceId.Length == 0 ? null : referenceId);
        }

        public static LoggingContext FromTrustedAgentContext(string tenantId, object referenceId = null)
        {
            // The reference id is stored as its ToString text, while login, role and session stay
            // null.
            return new LoggingContext(tenantId, null, null, null, referenceId == null ? null : referenceId.ToString()) { IsTrustedAgent = true };
        }

        public static LoggingContext FromHttpContext()
        {
            // HttpContext.Current is null outside a request, which leads to a context holding only
            // the SystemLog tenant.
            return FromHttpContext(HttpContext.Current);
        }

        public static LoggingContext FromHttpContext(HttpContext context, string loginId = null, string role = null)
        {
            // Wrapping the context in HttpContextWrapper lets the HttpContextBase overload hold
            // the single copy of the lookup logic.
            return context == null ? FromParameters(null, loginId, role) : FromHttpContext(new HttpContextWrapper(context), loginId, role);
        }

        public static LoggingContext FromHttpContext(HttpContextBase context, string loginId = null, string role = null)
        {
            if (context == null)
            {
                return FromParameters(null, loginId, role);
            }

            string tenantId = context.Items["TenantId"] as string;
            string sessionId = context.Items["SessionId"] as string;
            // The TenantId item takes precedence, and the host name of the request URL is the
            // fallback tenant.
            if (string.IsNullOrEmpty(tenantId) && context.Request != null && context.Request.Url != null)
            {
                tenantId = context.Request.Url.Host;
            }

            // A passed login and role win; otherwise the SessionUserLogin and SessionRole items
            // are used, and an item that is not a string yields null.
            return new LoggingContext(tenantId, sessionId, string.IsNullOrEmpty(loginId) ? context.Items["SessionUserLogin"] as string : loginId,
                string.IsNullOrEmpty(role) ? context.Items["SessionRole"] as string : role, null);
        }

        /// <summary>
        /// Uses the same tenant and session lookup as the classic overload, but login and role come
        /// only from the arguments, never from Items.
        /// </summary>
        public static LoggingContext FromHttpContext(Microsoft.AspNetCore.Http.HttpContext context, string loginId = null, string role = null)
        {
            if (context == null)
            {
                return FromParameters(null, loginId, role);
            }

            string tenantId = null;
            object value;
            if (context.Items != null && context.Items.TryGetValue("TenantId", out value))
            {
                tenantId = value as string;
            }

            // When Host has no value the tenant stays empty, so the constructor falls back to
            // SystemLog.
            if (string.IsNullOrEmpty(tenantId) && context.Request != null && context.Request.Host.HasValue)
            {
                tenantId = context.Request.Host.Host;
            }

            string sessionId = null;
            if (context.Items != null && context.Items.TryGetValue("SessionId", out value))
            {
                sessionId = value as string;
            }

            return new LoggingContext(tenantId, sessionId, loginId, role, null);
        }

        public override string ToString()
        {
            // A context with only tenant SystemLog renders "[SystemLog] [] [] []", and a reference
            // id adds " [id]" at the end.
            return string.Format("[{0}] [{1}] [{2}] [{3}]{4}", TenantId, LoginId, Role, SessionId,
                string.IsNullOrEmpty(ReferenceId) ? string.Empty : " [" + ReferenceId + "]");
        }
    }
}
