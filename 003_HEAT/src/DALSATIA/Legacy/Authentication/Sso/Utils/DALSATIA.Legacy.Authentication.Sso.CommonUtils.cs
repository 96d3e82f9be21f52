/*
 * Provides SSO helpers for the OIDC token-signing certificate and for the cookie that carries OIDC
 * auth state. The certificate comes from the shared cache when present. Otherwise it is loaded
 * from a certificate file named in app settings, or failing that from the configuration service.
 * The auth-state cookie packs the relay state and the ID token into one URL-encoded value,
 * separated by a newline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CentralConfig.Contract;
using DALSATIA.Cache;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Oidc;
using HEAT.Legacy.Authentication.Sso.Saml;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using Microsoft.AspNetCore.Http;
using ServiceManager.Service.Common;

namespace HEAT.Legacy.Authentication.Sso.Utils
{
    public class CommonUtils
    {
        private static readonly int CacheExpirationSeconds = 900;

        #region Certificate

        private static readonly ConcurrentDictionary<string, object> CacheSyncObject = new ConcurrentDictionary<string, object>();

        private static readonly string OIDC_PrimaryCertificateID = "OIDCTokenSigningCertificate";

        public static X509Certificate2 LoadCachedPrimaryCertificate()
        {
            CacheSyncObject.GetOrAdd(OIDC_PrimaryCertificateID, k => new object());
            // A cache hit returns the cached certificate; on a miss, the certificate is loaded
            // again on every call, because nothing here writes it back to the cache.
            var cert = DalsatiaCacheController.Cache.GetValue<X509Certificate2>(OIDC_PrimaryCertificateID);

            if (cert == null)
            {
                return LoadPrimaryCertificate();
            }

            return cert;
        }

        /// <summary>
        /// The file is used only when both app settings are present; otherwise the configuration
        /// service is asked by certificate ID. The result is null when that service is unavailable
        /// or has no certificate for the ID.
        /// </summary>
        private static X509Certificate2 LoadPrimaryCertificate()
        {
            string certificatePath = ConfigurationManager.AppSettings["OIDCCertificatePath"];
            string certificatePasword = ConfigurationManager.AppSettings["OIDCCertificatePassword"];

            if (certificatePath != null && certificatePasword != null)
            {
                // MachineKeySet keeps the private key in the machine key store rather than in the
                // current user's profile.
                return new X509Certificate2(certificatePath, certificatePasword, X509KeyStorageFlags.MachineKeySet);
            }
            else
            {
                var certPack = ServiceFactory.GetService<IConfigServiceAPI>()?.GetFRSCertificateByID(OIDC_PrimaryCertificateID);
                if (certPack?.Certificate == null)
                {
                    return null;
                }
               
                return new X509Certificate2(certPack.Certificate, certPack.CertificatePassword, X509KeyStorageFlags.MachineKeySet);
            }
        }

        #endregion

        #region Cookies

        private static string GetAppPath(SsoLoginParameters p)
        {
            return p.AppPath;
        }

        public static void CreateOidcAuthStateCookie(SsoLoginParameters p, string state, string id_token, HttpContext context)
        {
            // The whole value is URL-encoded as state, newline, token; for example, state abc and
            // token xyz are stored as abc%0Axyz.
            var newCookie = CreateCookie(DataLayer.Security.Sso.SsoAuthenticationConfiguration.OIDCAuthStateCookieName, GetAppPath(p), WebUtility.UrlEncode(state + "\n" + id_token));

            DataLayer.CookieController.EnsureCookieFlags(newCookie);
            // Only Path, HttpOnly and Secure are carried over to the response options, so any
            // other setting on the DataLayer cookie is not applied.
            context.Response.Cookies.Append(newCookie.Name, newCookie.Value, new CookieOptions() { Path = newCookie.Path, HttpOnly = newCookie.HttpOnly, Secure = newCookie.Secure });
        }

        public static OidcAuthState GetOidcAuthStateCookie(HttpContext context, ISsoLogger logger = null)
        {
            var invalidateCookie = DataLayer.CookieController.GetCookie(context.Request.Cookies, DataLayer.Security.Sso.SsoAuthenticationConfiguration.OIDCAuthStateCookieName);
            if (invalidateCookie == null || string.IsNullOrEmpty(invalidateCookie.Value))
            {
                logger?.LogDebug("Initial request processing", "No oidc auth state cookie found");
                return null;
            }

            // The value must contain the newline written by CreateOidcAuthStateCookie; without it,
            // items[1] throws IndexOutOfRangeException.
            var items = WebUtility.UrlDecode(invalidateCookie.Value).Split('\n');

            return new OidcAuthState() { RelayState = items[0], IdToken=items[1] };
        }

        public static void RemoveOidcAuthStateCookie(HttpContext context, string appPath)
        {
            // Overwrites the cookie with an empty value that expired a day ago, so the browser
            // drops it; appPath must match the path used at creation, or a different cookie is
            // targeted.
            context.Response.Cookies.Append(DataLayer.Security.Sso.SsoAuthenticationConfiguration.OIDCAuthStateCookieName, string.Empty, new CookieOptions() { Path = appPath, Expires = DateTime.Now.AddDays(-1) });
        }

        public static DataLayer.HttpCookie CreateCookie(string cookieName, string cookiePath, string cookieValue)
        {
            return DataLayer.CookieController.CreateCookie(cookieName, cookieValue, cookiePath);
        }



        #endregion
    }
}
