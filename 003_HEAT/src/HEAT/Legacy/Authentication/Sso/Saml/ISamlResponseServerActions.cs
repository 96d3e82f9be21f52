/*
 * Adds two SAML XML operations to the SSO response server actions, both scoped by app ID and
 * returning a SignedString: decrypting a symmetric key and signing with the tenant certificate.
 */
using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso.Base;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public interface ISamlResponseServerActions : ISsoResponseServerActions
    {
        SignedString DecryptXmlSymmetricKey(string appId, string keyAlgorithm, byte[] cipherValue);
        SignedString SignXmlWithTenantCertificate(string appId, string samlMessageXml, string signatureAlgorithm);
    }
}
