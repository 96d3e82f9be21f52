/*
 * The three outcomes of SAML signature verification, as returned by ValidateResponse.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public enum SamlSignatureVerificationResult
    {
        Passed,
        NotPassed,
        NotPassedNoCertificateError
    }
}
