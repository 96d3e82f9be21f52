/*
 * Gives ASP.NET HttpRequest the same authentication entry points as the WCF extensions. Each one
 * reads the Authorization header, chains the parsing and authentication steps of
 * AuthenticationUtilities, and returns an HttpAuthData whose Status tells the outcome. The class
 * also builds a SessionContext from the session-id cookie and logs warnings under the web-services
 * subsystem.
 */
using System;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using ServiceManager.Service.Common;
using ServiceManager.Logging;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.Extensions
{
    public static class HttpContextExtensions
    {
        private static readonly LogAccess _logger = new LogAccess();

        public static HttpAuthData AuthenticateUser(this HttpRequest request)
        {
            // Password path: tenant, user, role and password are parsed first, so a parse-failure
            // status is returned without contacting any service.
            return request.ParseAuthHeader().AuthenticateUser();
        }

        public static HttpAuthData AuthenticateAPIKey(this HttpRequest request)
        {
            return request.Headers["Authorization"].ParseAuthHeaderRaw().AuthenticateAPIKey();
        }

        public static HttpAuthData AuthenticateSessionKey(this HttpRequest request)
        {
            return request.Headers["Authorization"].ParseAuthHeaderRaw().AuthenticateSessionKey();
        }

        public static HttpAuthData ParseAuthHeader(this HttpRequest request)
        {
            return request.Headers["Authorization"].ParseAuthHeaderRaw().ParseAuthHeader();
        }

        /// <summary>
        /// Reads the session-id cookie of HttpContext.Current and throws HttpException when it is
        /// missing or blank. It then validates the cookie value through ManagementInstance and
        /// wraps the session together with the request context.
        /// </summary>
        public static SessionContext GetSessionContextFromCookie(this HttpContext httpContext)
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            var cookie = ContextConverter.Convert(CookieController.GetCookie(context?.Request.Cookies, ContextConst.SidCookie));

            if (cookie == null || string.IsNullOrWhiteSpace(cookie.Value))
            {
                throw new HttpException("missing SaaS_API cookie");
            }

            var session = ManagementInstance.ValidateSession(cookie.Value, true, null);

            return new SessionContext(session, context);
        }

        /// <summary>
        /// Wraps the message in a new, unthrown Exception so the warning carries an exception
        /// object.
        /// </summary>
        public static void LogException(string message)
        {
            _logger.LogWarn(null, SubSystemID.SAAS_WEB_SERVICES, null, new Exception(message), null, null);
        }
        /// <summary>
        /// Keeps the given exception as the inner cause of the logged one.
        /// </summary>
        public static void LogException(string message, System.Exception innerException)
        {
            _logger.LogWarn(null, SubSystemID.SAAS_WEB_SERVICES, null, new Exception(message, innerException), null, null);
        }
    }
}
