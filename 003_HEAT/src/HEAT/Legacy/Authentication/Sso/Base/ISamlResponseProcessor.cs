/*
 * Contract for SAML responses: parse the XML with a decryptor, turn attributes into claims through
 * a name mapping, and verify the signature against a certificate.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface ISamlResponseProcessor
    {
        SamlResponse Parse(string responseXml, IXmlDecryptor decryptor);

        IEnumerable<Claim> GetClaims(SamlResponse samlResponse, IDictionary<string, string> attributeMapping);

        SamlSignatureVerificationResult ValidateResponse(SamlResponse samlResponse, byte[] certificate, bool useSha256);
    }
}
