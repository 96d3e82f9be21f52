/*
 * Decrypts encrypted SAML XML for one tenant. SamlUtils.DecryptToXml does the XML work and
 * receives a callback that unwraps the symmetric key through the server-side configuration
 * service. The callback runs only when DecryptToXml invokes it. It stops the login with an
 * SsoAuthenticationResultException when the tenant has no certificate configured.
 */
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Xml;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using DataLayer.Security.Sso;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class CentralConfigXmlDecryptor : IXmlDecryptor
    {
        private string tenantId;
        private ISamlResponseServerActions configService;

        public CentralConfigXmlDecryptor(string tenantId, ISamlResponseServerActions configService)
        {
            this.tenantId = tenantId;
            this.configService = configService;
        }

        public XmlElement Decrypt(XmlElement encryptedData, IEnumerable<XmlElement> encryptedKeys, ISsoLogger logger)
        {
            // The local function captures logger, tenantId and configService, so key unwrapping
            // logs to the logger passed into this particular Decrypt call.
            return SamlUtils.DecryptToXml(tenantId, encryptedData, encryptedKeys, null, DecryptSymmKey);

            byte[] DecryptSymmKey(string keyAlgorithm, byte[] cipherValue)
            {
                logger.LogDebug("Calling CentralConfig", "DecryptXmlSymmetricKey...");
                var decrypted = configService.DecryptXmlSymmetricKey(tenantId, keyAlgorithm, cipherValue);
                // An empty thumbprint in the service reply means no tenant certificate is set up,
                // so decryption cannot proceed.
                if (string.IsNullOrEmpty(decrypted.CertificateThumbprint))
                {
                    logger.LogError(null, "Decrypt assertion", "Failed to decrypt assertion: certificate is not configured for tenant: {0}.", tenantId);
                    throw new SsoAuthenticationResultException(LanguageResource._E("Tenant certificate is required to decrypt incoming SAML assertion"));
                }

                logger.LogDebug("Decrypt assertion", "Decrypting with tenant certificate, thumbprint: {0}", decrypted.CertificateThumbprint);
                // The service returns the unwrapped key as base64 text; Convert.FromBase64String
                // throws FormatException if that text is not valid base64.
                return Convert.FromBase64String(decrypted.Value);
            }
        }
    }
}
