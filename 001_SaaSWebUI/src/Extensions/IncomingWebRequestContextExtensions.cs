/*
 * Gives the WCF IncomingWebRequestContext the same entry points as the HttpRequest extensions.
 * Each reads the Authorization header through ParseAuthHeaderRaw and feeds the result into the
 * password, API key or session key path. AddAuthChallengeHeader writes the matching
 * WWW-Authenticate challenge on the response.
 */
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using ServiceManager.Service.Common;
using ServiceManager.Logging;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Management;
using System;
using System.Linq;
using System.ServiceModel.Web;

namespace SaaS.WebUI.Extensions
{
    public static class IncomingWebRequestContextExtensions
    {
        public static HttpAuthData AuthenticateUser(this IncomingWebRequestContext context)
        {
            return context.ParseAuthHeader().AuthenticateUser();
        }

        public static HttpAuthData AuthenticateAPIKey(this IncomingWebRequestContext context)
        {
            return context.ParseAuthHeaderRaw().AuthenticateAPIKey();
        }

        public static HttpAuthData AuthenticateSessionKey(this IncomingWebRequestContext context)
        {
            return context.ParseAuthHeaderRaw().AuthenticateSessionKey();
        }

        public static HttpAuthData ParseAuthHeader(this IncomingWebRequestContext context)
        {
            return context.ParseAuthHeaderRaw().ParseAuthHeader();
        }

        public static HttpAuthRawData ParseAuthHeaderRaw(this IncomingWebRequestContext context)
        {
            return context.Headers["Authorization"].ParseAuthHeaderRaw();
        }

        public static void AddAuthChallengeHeader(this OutgoingWebResponseContext context)
        {
            // Lists every HttpAuthSchemeType name joined by ", ", so a new enum member changes the
            // challenge even if ParseAuthHeaderMethods has no parser for it.
            context.Headers.Add("WWW-Authenticate", String.Join(", ", Enum.GetNames(typeof(HttpAuthSchemeType))));
        }
    }
}
