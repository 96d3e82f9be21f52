/*
 * Signs SAML messages for the redirect binding (as a query string) and the post binding (as XML),
 * using a named signature algorithm.
 */
using System.Collections.Specialized;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public interface ISamlSignatureProvider
    {
        void SignQueryString(NameValueCollection queryString, string signatureAlgorithm);

        string SignXml(string xml, string signatureAlgorithm);
    }
}
