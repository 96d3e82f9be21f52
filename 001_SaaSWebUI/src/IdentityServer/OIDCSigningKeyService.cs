/*
 * Supplies IdentityServer with the certificate that signs tokens and with the set of public
 * certificates it publishes. The signing key is the primary certificate. The published set holds
 * the primary and, when it loads, a secondary. Both loaders catch any exception, log it with a
 * context built from the current request and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Services;
using ServiceManager.Logging;
using System.Web;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using static SaaS.WebUI.IdentityServer.OIDCHelper;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCSigningKeyService : ISigningKeyService
    {
        private static readonly LogAccess _logger = new LogAccess();
        private readonly IdentityServerOptions _options;

        public OIDCSigningKeyService(IdentityServerOptions options)
        {
            _options = options;
        }

        public Task<string> GetKidAsync(X509Certificate2 certificate)
        {
            // The key id is the certificate's SHA-1 thumbprint in Base64Url, so it changes
            // whenever the certificate changes.
            return Task.FromResult(Base64Url.Encode(certificate.GetCertHash()));
        }

        public Task<IEnumerable<X509Certificate2>> GetPublicKeysAsync()
        {
            var result = new List<X509Certificate2>();
            var primaryCertificate = LoadPrimaryCertificate();
            // The secondary is loaded only after the primary succeeds. With no primary the list is
            // empty, even if a secondary could be loaded.
            if (primaryCertificate != null)
            {
                result.Add(primaryCertificate);
                var secondaryCertificate = LoadSecondaryCertificate();
                if(secondaryCertificate != null)
                    result.Add(secondaryCertificate);
            }

            return Task.FromResult((IEnumerable<X509Certificate2>)result);
        }

        public Task<X509Certificate2> GetSigningKeyAsync()
        {
            // Can return null after logging when no primary certificate is available.
            return Task.FromResult(LoadPrimaryCertificate());
        }

        private X509Certificate2 LoadPrimaryCertificate()
        {
            X509Certificate2 cert = null;
            try
            {
                cert = LoadCachedPrimaryCertificate();
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OPENIDCONNECT, GetLoggingContext(), ex, $"OIDCSigningKeyService LoadPrimaryCertificate failed with exception: {ex.Message}");
            }

            // A second error is logged when the result is null. This reports a loader that
            // returned null without throwing, and an exception produces both entries.
            if (cert == null)
            {
                _logger.LogError(SubSystemID.OPENIDCONNECT, GetLoggingContext(), new Exception("OIDCSigningKeyService unable to obtain certificate"));
            }

            return cert;
        }

        private X509Certificate2 LoadSecondaryCertificate()
        {
            X509Certificate2 cert = null;
            try
            {
                cert = LoadCachedSecondaryCertificate();
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OPENIDCONNECT, GetLoggingContext(), ex, $"OIDCSigningKeyService LoadSecondaryCertificate failed with exception: {ex.Message}");
            }

            // A secondary that comes back null without an exception is returned silently.
            return cert;
        }


        /// <summary>
        /// Requires a current HTTP request. It uses the management instance id in the request URL
        /// when one is found, otherwise the full converted HTTP context.
        /// </summary>
        private static LoggingContext GetLoggingContext()
        {
            var id = ManagementInstance.GetId((HttpContext.Current.Request.Url));
            if (id != null)
            {
                return LoggingContext.FromParameters(
                    isoId: id,
                    deviceId: null,
                    sessionId: null,
                    requestId: null
                );
            }

            return LoggingContext.FromHttpContext(ContextConverter.Convert(HttpContext.Current));
        }
        
    }
}
