/*
 * Holds the XML signature algorithm URIs and picks RSA-SHA256 when asked, otherwise RSA-SHA1.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public static class SamlCertificateSignatureProvider
    {
        public const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        public const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        public static string GetSignatureAlgorithm(bool useSha256)
        {
            return useSha256 ? RsaSha256 : RsaSha1;
        }
    }
}
