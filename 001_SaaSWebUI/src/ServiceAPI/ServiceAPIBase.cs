/*
 * Base class for the ASMX services. It checks the caller's IP address against the AllowedIPs app
 * setting and builds session contexts, either from a session key or, for on-premise calls, from
 * the single tenant database. It also builds logging contexts from the current or cookie-supplied
 * session. Only SessionIpAssert() with no arguments stores the context it builds in the field
 * behind SessionContext, while every other method returns a new context without keeping it. Most
 * failures surface as SoapException. The exceptions are SessionIpAssert(string), which throws
 * SaaSException for an invalid session, and AllowedIPAddresses, which throws a plain Exception
 * when nothing is configured.
 */
using DataLayer;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Web.Services;
using System.Web.Services.Protocols;
using RightsMgr;
using SaaS.WebUI.Action;
using SaaS.WebUI.Services;
using SaaS.WebUI.Web;
using SaaS.WebUI.Context;
using ServiceManager.Shared.Logging;

#pragma warning disable 1591

namespace SaaS.WebUI.ServiceAPI
{

    public class ServiceAPIBase : WebService
    {
        /// <summary>
        /// Assigned only by SessionIpAssert(), so it stays null until that method has succeeded on
        /// this instance.
        /// </summary>
        private ISessionContext context;
        private const char SEPARATOR = ',';

        public ISessionContext SessionContext
        {
            get { return context; }
        }

        /// <summary>
        /// Prefers the stored session context. Otherwise it parses the session key from sessionId
        /// or, when that is empty, from the sid cookie of the current request. An explicit tenantId
        /// wins over the key's tenant, and "SystemLog" is the fallback. For example, a null
        /// tenantId and a key for tenant "acme" log under "acme".
        /// </summary>
        protected LoggingContext GetLoggingContext(string tenantId, string sessionId = null)
        {
            if (SessionContext != null)
                return LoggingContext.FromSessionContext(SessionContext);

            string sessionKeyString = sessionId;
            if (string.IsNullOrEmpty(sessionKeyString))
            {
                var cookie = HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current));
                sessionKeyString = cookie?.Value;
            }
            var sessionKey = SessionKey.Parse(sessionKeyString);
            SessionInfo sessionInfo = null;
            string loginId = null;
            string role = null;
            // When no key could be parsed, tenantId stays as passed and the login ID, role and
            // session ID are all null.
            if (sessionKey != null)
            {
                if (string.IsNullOrEmpty(tenantId))
                    tenantId = sessionKey.TenantID ?? "SystemLog";
                sessionInfo = SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);
            }
            // If no session info is found for the key, the login ID and role stay null, while the
            // key's session ID is still logged.
            if (sessionInfo != null)
            {
                loginId = sessionInfo.LoginId;
                role = sessionInfo.KeyInfo.Role;
            }
            return LoggingContext.FromParameters(tenantId, loginId, role, sessionKey?.SessionID);
        }

        /// <summary>
        /// Raises a SoapException with the fault code "ServiceError".
        /// </summary>
        protected static void ThrowSoapException(string message)
        {
            throw new SoapException(message, new XmlQualifiedName("ServiceError"));
        }

        /// <summary>
        /// A session key that does not validate gives a SoapException with the code
        /// "RoleNotAssigned".
        /// </summary>
        protected SessionContext GetContext(string sessionKeyStr)
        {
            SessionInfo sessionInfo = SaaS.WebUI.Management.ManagementInstance.ValidateSession(sessionKeyStr, true);
            if (sessionInfo == null)
            {
                XmlQualifiedName qualifiedName = new XmlQualifiedName("RoleNotAssigned");
                throw new SoapException(S._S("Role is not assigned to Your session !"), qualifiedName);
            }

            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            return new SessionContext(sessionInfo, httpContext);
        }

        /// <summary>
        /// The tenantId argument is not used, and the body matches GetContext(string).
        /// </summary>
        [Obsolete("Use GetContext(string sessionKeyStr) instead.")]
        protected DataLayer.ISessionContext GetContext(string tenantId, string sessionKeyStr)
        {
            SessionInfo sessionInfo = SaaS.WebUI.Management.ManagementInstance.ValidateSession(sessionKeyStr, true);
            if (sessionInfo == null)
            {
                XmlQualifiedName qualifiedName = new XmlQualifiedName("RoleNotAssigned");
                throw new SoapException(S._S("Role is not assigned to Your session !"), qualifiedName);
            }

            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            return new SessionContext(sessionInfo, httpContext);
        }

        /// <summary>
        /// Builds a standard SOAP detail element holding the text, so clients also receive the
        /// message in the fault detail.
        /// </summary>
        private XmlNode SetSoapDetails(string text)
        {
            XmlDocument document = new XmlDocument();
            XmlNode node = document.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            node.InnerText = text;
            return node;
        }

        /// <summary>
        /// The caller's address must equal one of the configured entries exactly. Because
        /// AllowedIPAddresses throws when the setting is empty, every call is refused when no IP is
        /// configured.
        /// </summary>
        protected void SessionIpAssertOnly()
        {
            string userHostAddress = System.Web.HttpContext.Current.Request.UserHostAddress;
            if (!AllowedIPAddresses.Contains(userHostAddress))
            {
                string message = string.Format("Client IP address: {0} is not allowed to perform this operation.", userHostAddress);
                throw new SoapException(message, SoapException.ClientFaultCode, string.Empty, SetSoapDetails(message));
            }
        }

        protected void SessionIpAssertNoAuth()
        {
            SessionIpAssertOnly();

            // An on-premise call requires exactly one application ID. Zero or several IDs are
            // refused.
            if (SaaS.WebUI.Management.ManagementInstance.GetAllApplicationIds().Count != 1)
            {
                string message = string.Format("There should be only one tenant database in on-premise configuration");
                throw new SoapException(message, SoapException.ClientFaultCode, string.Empty, SetSoapDetails(message));
            }
        }

        /// <summary>
        /// Runs the IP check, the single-tenant check, API authentication for that tenant and the
        /// language pack setup, in that order. It then stores the context for later use through
        /// SessionContext.
        /// </summary>
        protected SaaS.WebUI.SessionContext SessionIpAssert()
        {
            SaaS.WebUI.SessionContext context = null;

            SessionIpAssertOnly();

            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);

            var ids = SaaS.WebUI.Management.ManagementInstance.GetAllApplicationIds();
            if (ids.Count != 1)
            {
                string message = string.Format("There should be only one tenant database in on-premise configuration");
                throw new SoapException(message, SoapException.ClientFaultCode, string.Empty, SetSoapDetails(message));
            }

            // Every exception in this block, including the SoapException thrown for a null
            // session, is rethrown as a client-fault SoapException with the same message and the
            // original exception as its inner exception.
            try
            {
                SessionInfo sessionInfo = SaaS.WebUI.Management.ManagementInstance.AuthenticateAPI(ids[0], false);
                if (sessionInfo == null)
                {
                    string message = S._S("Role is not assigned to Your session !");
                    throw new SoapException(message, SoapException.ClientFaultCode, string.Empty, SetSoapDetails(message));
                }

                context = new SaaS.WebUI.SessionContext(sessionInfo, httpContext);
                context.SetLanguagePack(httpContext.Request);
            }
            catch (Exception e)
            {
                string message = e.Message;
                throw new SoapException(message, SoapException.ClientFaultCode, string.Empty, SetSoapDetails(message), e);
            }

            this.context = context;

            return context;
        }

        /// <summary>
        /// Validates the given key after the IP check, and does not store the context it returns in
        /// the field.
        /// </summary>
        protected SaaS.WebUI.SessionContext SessionIpAssert(string sessionKey)
        {
            SessionIpAssertOnly();

            SessionInfo sessionInfo = SaaS.WebUI.Management.ManagementInstance.ValidateSession(sessionKey, true);

            if (sessionInfo == null)
            {
                throw new SaaSException(S._S("Invalid Session"));
            }
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);

            return new SaaS.WebUI.SessionContext(sessionInfo, httpContext);
        }

        // Allowed IP addresses can be configured in the config file:
        //<add key = "AllowedIPs" value = "[IP addresses]" />
        // The IP addresses must be separated by COMMA character.
        // Empty entries are not taken into account.
        // Exception is thrown when no allowed IP address is configured.
        public static List<string> AllowedIPAddresses
        {
            get
            {
                var strAllowedIPsConfigItem = System.Configuration.ConfigurationManager.AppSettings["AllowedIPs"] ?? "";
                var allowedIPs = GetFieldsArray(strAllowedIPsConfigItem).ToList();
                if (allowedIPs.Count == 0)
                {
                    throw new Exception("AllowedIPs configuration item is empty. All requests will be refused because of authentication.");
                }
                return allowedIPs;
            }
        }

        /// <summary>
        /// Returns null when no session info can be obtained. With a non-empty userId, it
        /// authenticates that user with "default" as the first argument. With an empty userId and a
        /// sid cookie present, it validates the cookie's session instead. With an empty userId and
        /// no cookie, it calls AuthenticateUserById with the empty ID.
        /// </summary>
        public static ISessionContext CreateSessionContextForUser(string userId, string userRole, HttpRequest request)
        {
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);

            // the API's requests carry no ASP.NET session: DefaultHttpContext.Session throws unless a session feature is set
            var sessionContext = httpContext.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>() != null ? ContextConverter.Convert(httpContext.Session) : null;

            // an empty user is the user of the request's session (its sid cookie), as GetLoggingContext takes it
            var cookie = string.IsNullOrEmpty(userId) ? HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(httpContext) : null;
            var sessionInfo = cookie != null ? WebUI.Management.ManagementInstance.ValidateSession(cookie.Value, true)
                : WebUI.Management.ManagementInstance.AuthenticateUserById("default", userId, true, sessionContext);
            if (sessionInfo == null)
                return null;

            var context = new SaaS.WebUI.SessionContext(sessionInfo, httpContext);
            context.SetLanguagePack(httpContext.Request);
            return context;
        }

        /// <summary>
        /// Splits on commas, drops empty entries and trims each remaining entry in place.
        /// </summary>
        private static string[] GetFieldsArray(string filter)
        {
            var filterArray = filter.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < filterArray.Length; index++)
            {
                filterArray[index] = filterArray[index].Trim();
            }
            return (filterArray);
        }

    }


}
