/*
 * Supports the OpenID Connect layer by building a signed end-session URL, loading and caching the
 * token-signing certificates, validating bearer JWTs against those certificates, and resolving
 * them to an existing session. Tenant, user and session ids are packed into a '#'-separated
 * subject string and read back from it. Certificates come from app settings or the config service
 * and are kept in HeatCacheController.Cache under their certificate ID; GetEndSessionUrl and
 * ValidateBearerToken reach them through the LoadCached methods. Per-request state lives in
 * HttpContext.Items: the pending cookie list under "_SEND_COOKIES_" and the session id under
 * SIDClaimType.
 */
using AppServer.Common;
using CentralConfig.Contract;
using DataLayer;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using Microsoft.IdentityModel.Tokens;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Configuration;

namespace SaaS.WebUI.IdentityServer
{

    [ExcludeFromCodeCoverage]
    public class OIDCHelper
    {
        private static readonly ConcurrentDictionary<string, object> CacheSyncObject = new ConcurrentDictionary<string, object>();
        private static readonly int CacheExpirationSeconds = 900;

        /// <summary>
        /// These IDs serve both as cache keys and as the certificate IDs requested from the config
        /// service.
        /// </summary>
        private static readonly string OIDC_SecondaryCertificateID = "OIDCTokenSigningSecondaryCertificate";
        private static readonly string OIDC_PrimaryCertificateID = "OIDCTokenSigningCertificate";

        /// <summary>
        /// Claim type carrying the session id inside a JWT; AddSessionIdToHttpContext and
        /// GetSessionIdFromHttpContext also use it as their HttpContext.Items key.
        /// </summary>
        public static string SIDClaimType = "ism_sid";

        /// <summary>
        /// Gets the end session url.
        /// </summary>
        /// <param name="httpContext">The HTTP context.</param>
        /// <returns>
        /// The string.
        /// </returns>
        public static string GetEndSessionUrl(HttpContext httpContext)
        {
            // Returns null when OpenID Connect is off, no primary certificate exists, the
            // application has no OpenID clients, or any step throws; exceptions are logged, not
            // propagated.
            string endSessionUrl = null;
            try
            {
                if (OIDCConfig.IsOpenIDConnectEnabled() == false)
                {
                    return null;
                }

                X509Certificate2 cert = LoadCachedPrimaryCertificate();
                if (cert == null)
                {
                    return null;
                }

                // The hint token is signed with the primary certificate and carries issuer
                // serverUrl/OIDC_RootPath, the application id as audience, and client_id and scope
                // claims; no expiry or not-before is set.
                JwtHeader jwtHeader = new JwtHeader(new X509SigningCredentials(cert));
                string serverUrl = OIDCHelper.GetServerUrl(httpContext.Request);
                // A missing application id item makes ToString throw, which the catch turns into a
                // null result.
                string clientId = httpContext.Items[ContextConst.ApplicationId].ToString();

                var clientIds = ServiceFactory.GetService<IConfigServiceAPI>().GetOpenIDClientsForISMTenant(clientId);
                if (clientIds == null || clientIds.Count() == 0)
                {
                    return null;
                }

                JwtPayload jwtPayload = new JwtPayload(
                    serverUrl + "/" + OIDCConfig.OIDC_RootPath,
                    clientId,
                    new List<Claim>() { new Claim("client_id", clientId), new Claim("scope", "openid") },
                    null,
                    null
                );

                JwtSecurityToken jwt = new JwtSecurityToken(jwtHeader, jwtPayload);
                string idTokenHint = new JwtSecurityTokenHandler().WriteToken(jwt);

                endSessionUrl = string.Format(
                        "{0}/{1}/connect/endsession?id_token_hint={2}&post_logout_redirect_uri={3}",
                        serverUrl,
                        OIDCConfig.OIDC_RootPath,
                        idTokenHint,
                        HttpUtility.UrlEncode(serverUrl));
            }
            catch (Exception e)
            {
                LogAccess logAccess = new LogAccess();
                logAccess.LogError(SubSystemID.WEBUI, new LoggingContext(), e, string.Format("OIDCHelper.GetEndSessionUrl failed with exception: {0}", e.Message));
                return null;
            }

            return endSessionUrl;
        }

        public static string GetServerUrl(HttpRequest request)
        {
            return (request.Url.Scheme + "://" + request.Url.Host + request.ApplicationPath).TrimEnd('/');
        }

        /// <summary>
        /// Creates the pending cookie list in HttpContext.Items on first use, so later calls,
        /// including UpdateResponseCookies, find the same list.
        /// </summary>
        public static List<DataLayer.HttpCookie> GetSendCookies(HttpContext httpContext, IContextConverterInstance contextConverterInstance)
        {
            List<System.Web.HttpCookie> sendCookies = (List<System.Web.HttpCookie>)httpContext.Items["_SEND_COOKIES_"];
            if (sendCookies == null)
            {
                sendCookies = new List<System.Web.HttpCookie>();
                httpContext.Items["_SEND_COOKIES_"] = sendCookies;
            }

            return contextConverterInstance.Convert(sendCookies);
        }

        /// <summary>
        /// A pending cookie the request lacks is added. One the request holds with an empty value
        /// is skipped, and one it holds with a value is skipped too. The exception is an empty
        /// pending value: the response entry is then removed and the empty cookie added to clear
        /// it.
        /// </summary>
        public static void UpdateResponseCookies(HttpContext httpContext, IContextConverterInstance contextConverterInstance)
        {
            Microsoft.AspNetCore.Http.HttpContext context = contextConverterInstance.Convert(httpContext);

            List<System.Web.HttpCookie> sendCookies = (List<System.Web.HttpCookie>)httpContext.Items["_SEND_COOKIES_"];
            if ((sendCookies != null) && (sendCookies.Count > 0))
            {
                foreach (System.Web.HttpCookie cookie in sendCookies)
                {
                    // Any exception ends the loop, so cookies after the failing one are not
                    // processed.
                    try
                    {
                        DataLayer.HttpCookie existingCookie = CookieController.GetCookie(context.Request.Cookies, cookie.Name);
                        if (existingCookie != null)
                        {
                            if (string.IsNullOrEmpty(existingCookie.Value))
                            {
                                continue;
                            }

                            if (string.IsNullOrEmpty(cookie.Value)) // clearing the cookie
                            {
                                httpContext.Response.Cookies.Remove(existingCookie.Name);
                            }
                            else
                            {
                                continue;
                            }
                        }

                        httpContext.Response.Cookies.Add(cookie);
                    }
                    catch
                    {
                        // cookie already added
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Subjects have the form tenant#user#session, as BuildSubjectString produces, and parts
        /// must not contain '#' or later parts shift. Example: "t1#u1#s1" gives t1, u1 and s1 from
        /// the three getters.
        /// </summary>
        public static string GetTenantIdFromSubject(string subject)
        {
            if (subject == null)
            {
                return null;
            }

            string[] subargs = subject.Split('#');
            // Split never returns an empty array for a non-null string, so a subject without '#'
            // comes back whole as the tenant id.
            if (subargs.Length == 0)
            {
                return null;
            }

            return subargs[0];
        }

        public static string GetUserIdFromSubject(string subject)
        {
            if (subject == null)
            {
                return null;
            }

            string[] subargs = subject.Split('#');
            if (subargs.Length < 2)
            {
                return null;
            }

            return subargs[1];
        }

        public static string GetSessionIdFromSubject(string subject)
        {
            if (subject == null)
            {
                return null;
            }

            string[] subargs = subject.Split('#');
            if (subargs.Length < 3)
            {
                return null;
            }

            return subargs[2];
        }

        public static string BuildSubjectString(string tenantId, string userId, string sessionId)
        {
            return string.Join("#", tenantId, userId, sessionId);
        }

        public static ISessionContext GetSessionContextFromSubject(string subject)
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            if (subject == null)
            {
                return null;
            }

            string[] subargs = subject.Split('#');
            if (subargs.Length < 3)
            {
                return null;
            }

            // The session is looked up by tenant#session with the user id passed separately; fewer
            // than three parts or an unknown session yields null.
            var sessionInfo = ManagementInstance.ValidateSession(subargs[0] + "#" + subargs[2], false, subargs[1]);
            if (sessionInfo != null)
            {
                return new SessionContext(sessionInfo, context);
            }

            return null;
        }

        public static X509Certificate2 LoadCachedPrimaryCertificate()
        {
            CacheSyncObject.GetOrAdd(OIDC_PrimaryCertificateID, k => new object());

            // On a cache miss the certificate is loaded and inserted with the default cache
            // configuration; a hit returns the cached object without reloading.
            X509Certificate2 certificate = HeatCacheController.Cache.GetValue<X509Certificate2>(OIDC_PrimaryCertificateID);
            if (certificate == null)
            {
                var cert = LoadPrimaryCertificate();
                HeatCacheController.Cache.Insert(OIDC_PrimaryCertificateID, cert, new DefaultCacheConfiguration());
                return cert;
            }

            return certificate;
        }

        public static X509Certificate2 LoadPrimaryCertificate()
        {
            string path = ConfigurationManager.AppSettings["OIDCCertificatePath"];
            string password = ConfigurationManager.AppSettings["OIDCCertificatePassword"];

            // A file path and password in app settings take precedence. Only when either is absent
            // is the certificate fetched from the config service, and null comes back if that has
            // no certificate bytes.
            if ((path != null) && (password != null))
            {
                return new X509Certificate2(path, password);
            }
            else
            {
                CentralConfig.Contract.FRSCertificate certInfo = ServiceFactory.GetService<IConfigServiceAPI>().GetFRSCertificateByID(OIDC_PrimaryCertificateID);
                if (certInfo?.Certificate == null)
                {
                    return null;
                }

                return new X509Certificate2(certInfo.Certificate, certInfo.CertificatePassword);
            }
        }

        public static X509Certificate2 LoadCachedSecondaryCertificate()
        {
            CacheSyncObject.GetOrAdd(OIDC_SecondaryCertificateID, k => new object());

            X509Certificate2 certificate = HeatCacheController.Cache.GetValue<X509Certificate2>(OIDC_SecondaryCertificateID);
            if (certificate == null)
            {
                var cert = LoadSecondaryCertificate();
                HeatCacheController.Cache.Insert(OIDC_SecondaryCertificateID, cert, new DefaultCacheConfiguration());
                return cert;
            }

            return certificate;
        }

        /// <summary>
        /// Same lookup as LoadPrimaryCertificate, using the secondary settings and certificate ID.
        /// </summary>
        public static X509Certificate2 LoadSecondaryCertificate()
        {
            string path = ConfigurationManager.AppSettings["OIDCSecondaryCertificatePath"];
            string password = ConfigurationManager.AppSettings["OIDCSecondaryCertificatePassword"];

            if ((path != null) && (password != null))
            {
                return new X509Certificate2(path, password);
            }
            else
            {
                CentralConfig.Contract.FRSCertificate certInfo = ServiceFactory.GetService<IConfigServiceAPI>().GetFRSCertificateByID(OIDC_SecondaryCertificateID);
                if (certInfo?.Certificate == null)
                {
                    return null;
                }

                return new X509Certificate2(certInfo.Certificate, certInfo.CertificatePassword);
            }
        }

        /// <summary>
        /// Returns null when no primary certificate exists, the identity is not authenticated or no
        /// session matches. Signature and lifetime failures throw from ValidateToken, while a wrong
        /// issuer, a missing session id or a mismatched tenant throws AuthenticationException.
        /// claimsPrincipal is set only when a session is found.
        /// </summary>
        public static SessionInfo ValidateBearerToken(string authHeader, string appId, out ClaimsPrincipal claimsPrincipal)
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            SessionInfo existingSessionInfo = null;

            claimsPrincipal = null;

            // The first seven characters are dropped unchecked, so authHeader must start with
            // "Bearer ".
            string token = authHeader.Substring("Bearer ".Length);

            X509Certificate2 primaryCert = LoadCachedPrimaryCertificate();
            X509Certificate2 secondaryCert = LoadCachedSecondaryCertificate();

            if (primaryCert == null)
            {
                return null;
            }

            // validation check
            string issuer = "https://" + appId + "/" + OIDCConfig.OIDC_RootPath;

            // The secondary certificate, when present, is a second accepted signing key, so tokens
            // signed with either validate.
            List<X509SecurityKey> keys = new List<X509SecurityKey>();
            keys.Add(new X509SecurityKey(primaryCert));
            if (secondaryCert != null)
            {
                keys.Add(new X509SecurityKey(secondaryCert));
            }

            TokenValidationParameters tokenValidationParameters = new TokenValidationParameters()
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = keys,
                ValidateIssuer = false,
                ValidateAudience = false,
                AuthenticationType = "Bearer"
            };

            JwtSecurityTokenHandler jwtHandler = new JwtSecurityTokenHandler();
            SecurityToken validatedToken;
            ClaimsPrincipal cp = (ClaimsPrincipal)jwtHandler.ValidateToken(token, tokenValidationParameters, out validatedToken);
            if (cp.Identity.IsAuthenticated)
            {
                // check iss
                var issClaim = cp.Claims.FirstOrDefault(p => p.Type == "iss")?.Value;
                if (!issuer.Equals(issClaim, StringComparison.OrdinalIgnoreCase))
                {
                    throw new AuthenticationException("Unexpected issuer " + issClaim + " in JWT");
                }

                var sidClaim = cp.Claims.FirstOrDefault(p => p.Type == SIDClaimType)?.Value;
                if (sidClaim == null)
                {
                    throw new AuthenticationException("No Session Id in JWT");
                }

                var subClaim = cp.Claims.FirstOrDefault(p => p.Type == "sub")?.Value;
                // JwtSecurityTokenHandler maps inbound claim types by default, so "sub" may arrive
                // under its mapped name; the fallback looks it up there.
                if ((subClaim == null) && (jwtHandler.InboundClaimTypeMap != null))
                {
                    string mappedClaim;
                    if (jwtHandler.InboundClaimTypeMap.TryGetValue("sub", out mappedClaim))
                    {
                        subClaim = cp.Claims.FirstOrDefault(p => p.Type == mappedClaim)?.Value;
                    }
                }

                if (subClaim != null)
                {
                    // this is a code with user context
                    // we will use sub as the primary way to validate
                    string subTenantId = OIDCHelper.GetTenantIdFromSubject(subClaim);
                    string subUserId = OIDCHelper.GetUserIdFromSubject(subClaim);

                    // With no appId the subject's tenant is used; otherwise the two must match
                    // ignoring case.
                    if (appId == null)
                    {
                        appId = subTenantId;
                    }
                    else if (!appId.Equals(subTenantId, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AuthenticationException("Unexpected appId " + appId + " in JWT");
                    }

                    existingSessionInfo = ManagementInstance.ValidateSession(subTenantId + "#" + sidClaim, true, subUserId); // true; OIDC Token is sensitive, should not use Cache Sync
                }
                else
                {
                    // this is client-only code
                    string clientId = cp.Claims.FirstOrDefault(p => p.Type == "client_id")?.Value;

                    // Without a subject the token is client-only: the session key uses appId and
                    // the client_id claim stands in for the login id.
                    existingSessionInfo = ManagementInstance.ValidateSession(appId + "#" + sidClaim, true, clientId); // true; OIDC Token is sensitive, should not use Cache Sync
                }

                if (existingSessionInfo == null)
                {
                    return null;
                }

                claimsPrincipal = cp;

                // A session with no role gets one: Admin when the user has it, otherwise the first
                // listed role, applied only if EnsureRoleIsAvailable returns a result. Example:
                // roles [User, Admin] pick Admin; [User, Viewer] pick User.
                if (string.IsNullOrEmpty(existingSessionInfo.KeyInfo.Role))
                {
                    string pickRoleName = null;
                    List<NameDisplayPair> allRoles = DataLayer.Security.Authorization.GetCurrentUserRoleNames(new SessionContext(existingSessionInfo, context)).ToList();
                    if (allRoles.Any())
                    {
                        // try to pick Admin first
                        pickRoleName = allRoles.FirstOrDefault(r => r.Name == "Admin")?.Name;
                        if (pickRoleName == null)
                        {
                            pickRoleName = allRoles.First().Name;
                        }
                    }

                    if (!string.IsNullOrEmpty(pickRoleName))
                    {
                        var roleResult = SessionController.EnsureRoleIsAvailable(pickRoleName, new SessionContext(existingSessionInfo, context));
                        if (roleResult != null)
                        {
                            existingSessionInfo.ChangeRole(pickRoleName, roleResult.SelfServiceRole);
                        }
                    }
                }
            }

            return existingSessionInfo;
        }

        /// <summary>
        /// Items.Add throws on a duplicate key, so an earlier session id is removed first; without
        /// a current HttpContext nothing is stored.
        /// </summary>
        public static void AddSessionIdToHttpContext(string sid)
        {
            var httpContext = HttpContext.Current;
            if (httpContext != null)
            {
                if (httpContext.Items.Contains(SIDClaimType))
                {
                    httpContext.Items.Remove(SIDClaimType);
                }

                httpContext.Items.Add(SIDClaimType, sid);
            }
        }

        /// <summary>
        /// Returns null when there is no current HttpContext or no session id was stored.
        /// </summary>
        public static string GetSessionIdFromHttpContext()
        {
            string value = null;
            var httpContext = HttpContext.Current;
            if (httpContext != null)
            {
                value = httpContext.Items[SIDClaimType]?.ToString();
            }

            return value;
        }

        /// <summary>
        /// Splits on commas and trims each entry; null gives null and an empty string gives one
        /// empty entry. Example: "a, b ,c" gives a, b, c.
        /// </summary>
        public static List<string> String2List(string s)
        {
            if (s == null)
            {
                return null;
            }

            return s.Split(',').Select(i => i.Trim()).ToList();
        }

        /// <summary>
        /// Returns null for null or empty input. A comma is added only once the result is
        /// non-empty, so leading empty entries vanish: ["", "b"] gives "b".
        /// </summary>
        public static string Enum2String(IEnumerable<string> strs)
        {
            if ((strs == null) || (strs.Count() == 0))
            {
                return null;
            }

            string s = "";
            foreach (string str in strs)
            {
                if (s.Length > 0)
                {
                    s += ",";
                }

                s += str;
            }

            return s;
        }
    }
}
