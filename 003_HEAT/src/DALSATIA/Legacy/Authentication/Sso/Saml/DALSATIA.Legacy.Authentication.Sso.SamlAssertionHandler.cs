/*
 * Handles the SAML 2.0 response posted to the assertion consumer endpoint by filling in the base
 * result handler's steps. ReceiveResponse reads the POST-binding form and decodes the relay state.
 * PrePopulateAuthAssertion parses and decrypts the XML and sets the external login ID.
 * ValidateResponse checks the signature against the provider certificate, and
 * GetAutoProvisioningInfo takes email and names from mapped claims. The response processor created
 * while parsing is kept in a field for the later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlAssertionHandler : BaseAuthenticationResultHandler<SamlRawResponse, SamlResponse, SamlProviderRecord>
    {
        private const string SamlAssertionNamespaceUri = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string SamlProtocolNamespaceUri = "urn:oasis:names:tc:SAML:2.0:protocol";

        /// <summary>
        /// Assigned only in PrepopulateAuthAssertion; GetResponseClaims and ValidateResponse use
        /// it, so they rely on that method having run on this instance first.
        /// </summary>
        private ISamlResponseProcessor responseProcessor;

        public SamlAssertionHandler(ISamlResponseServerActions serverActions) : base(ExternalAuthenticationType.Saml2, serverActions)
        {
        }

        protected override SamlRawResponse ReceiveResponse(HttpContext context)
        {
            try
            {
                var response = CreateResponseBinding(context).ReadResponse();
                if (response != null)
                {
                    Log.LogDebug("Receiving response", response.ResponseXml.PrepareXmlForLog(), ClientLogDetailType.IncomingFile);
                }

                // The relay state is expected to be base64 of UTF-8 text; if decoding fails for
                // any reason, including a null value, the exception is swallowed and the raw value
                // is kept.
                try
                {
                    response.RelayState = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(response.RelayState));
                }
                catch (Exception)
                {
                }

                return response;
            }
            catch (Exception ex)
            {
                // Any failure while reading or decoding the response is wrapped with a localized
                // message stating that HTTP POST is the only supported binding.
                throw new SsoAuthenticationResultException(LanguageResource._E("An error occured while retrieving SAML response. Only HTTPPost binding is supported for assertion consumer endpoint."), ex);
            }
        }

        private ISamlResponseBinding CreateResponseBinding(HttpContext context)
        {
            return new HttpSamlResponsePostBinding(context.Request);
        }

        private ISamlResponseProcessor CreateResponseHandler(ISsoLogger logger)
        {
            return new DALSATIA.Owin.Saml.SamlResponseProcessor(logger);
        }

        /// <summary>
        /// Creates a fresh response processor bound to the current Log and parses the XML,
        /// decrypting it through the tenant's central-config decryptor. It then copies the first
        /// loginId claim, if there is one, into the assertion's ExternalLoginId.
        /// </summary>
        protected override SamlResponse PrePopulateAuthAssertion(SamlRawResponse authResponse, SamlProviderRecord providerInfo)
        {
            this.responseProcessor = CreateResponseHandler(Log);

            IXmlDecryptor decryptor = CreateXmlDecryptor();

            var res = responseProcessor.Parse(authResponse.ResponseXml, decryptor);

            var assertion = res.Assertion;
            // loginId is the claim type set up by the mapping in GetResponseClaims; with a null
            // provider no claims come back and ExternalLoginId stays unchanged.
            var loginId = GetResponseClaims(res, providerInfo).FirstOrDefault(c => c.Type == "loginId");

            if (loginId != null)
                assertion.ExternalLoginId = loginId.Value;

            return res;
        }

        private IXmlDecryptor CreateXmlDecryptor()
        {
            // The constructor passed an ISamlResponseServerActions to the base class, which is the
            // type this cast expects back from ServerActions.
            return new CentralConfigXmlDecryptor(TenantId, (ISamlResponseServerActions) ServerActions);
        }

        /// <summary>
        /// Maps four fixed claim types to the provider's SAML attribute names and falls back to the
        /// well-known default URI when a provider field is null. For example, a null
        /// Attribute_Email is looked up under the emailaddress claim URI. An empty string is not
        /// null and is used as it stands. A null provider yields an empty sequence.
        /// </summary>
        private IEnumerable<Claim> GetResponseClaims(SamlResponse samlResponse, SamlProviderRecord providerInfo)
        {
            var res = Enumerable.Empty<Claim>();

            if (providerInfo != null)
            {
                var attributeMappingValues = new Dictionary<string, string>()
                {
                    { "loginId", providerInfo.Attribute_Upn ?? SamlAttributes.DefaultValues[SamlAttributes.WellKnownAttributes.Upn] },
                    { "email", providerInfo.Attribute_Email ?? SamlAttributes.DefaultValues[SamlAttributes.WellKnownAttributes.Email] },
                    { "given_name", providerInfo.Attribute_FirstName ?? SamlAttributes.DefaultValues[SamlAttributes.WellKnownAttributes.FirstName] },
                    { "family_name", providerInfo.Attribute_LastName ?? SamlAttributes.DefaultValues[SamlAttributes.WellKnownAttributes.LastName] },
                };

                res = responseProcessor.GetClaims(samlResponse, attributeMappingValues);
            }

            return res;
        }

        /// <summary>
        /// Passed returns true. NotPassed and a missing certificate return false, and any other
        /// result throws NotSupportedException. providerInfo must not be null, because its Name is
        /// read first.
        /// </summary>
        protected override bool ValidateResponse(SamlRawResponse authResponse, SamlResponse samlResponse, SamlProviderRecord providerInfo)
        {
            var providerName = providerInfo.Name;

            Log.LogDebug("Singature verification", "Verify signature for the assertion using certificate from '{0} auth provider", providerName);

            var certificateVerificationResult = responseProcessor.ValidateResponse(samlResponse,
                providerInfo.Certificate, providerInfo.SamlUseSha256);
            switch (certificateVerificationResult)
            {
                case SamlSignatureVerificationResult.NotPassedNoCertificateError:
                    {
                        var errorTitle = "Signature verification";
                        var errorMessageFormat = "Verification certificate is not set for '{0}' provider. Unable to verify request signature.";

                        // For a WindowsIntegrated provider the missing certificate is logged only
                        // at debug level; other provider types log it as an error, and both return
                        // false.
                        if (providerInfo.ProviderType == ExternalAuthenticationType.WindowsIntegrated)
                        {
                            Log.LogDebug(errorTitle, errorMessageFormat, providerName);
                            Log.LogDebug(errorTitle, "Public key certificate in provider record is required to verify the SAML response signature");
                            return false;
                        }

                        Log.LogError(null, errorTitle, errorMessageFormat, providerName);
                        return false;
                    }
                case SamlSignatureVerificationResult.Passed:
                    return true;
                case SamlSignatureVerificationResult.NotPassed:
                    return false;
                default:
                    throw new NotSupportedException(certificateVerificationResult.ToString());
            }
        }

        protected override AutoProvisioningInfo GetAutoProvisioningInfo(SamlResponse samlResponse, SamlProviderRecord providerInfo)
        {
            var userClaims = GetResponseClaims(samlResponse, providerInfo);

            var autoProvisioningInfo = new AutoProvisioningInfo()
            {
                Email = userClaims.FirstOrDefault(c => c.Type == "email")?.Value,
                FirstName = userClaims.FirstOrDefault(c => c.Type == "given_name")?.Value,
                LastName = userClaims.FirstOrDefault(c => c.Type == "family_name")?.Value
            };

            // Returns null only when all three values are null or empty; one non-empty value is
            // enough for the object to be returned.
            if (string.IsNullOrEmpty(autoProvisioningInfo.Email)
             && string.IsNullOrEmpty(autoProvisioningInfo.FirstName)
             && string.IsNullOrEmpty(autoProvisioningInfo.LastName))
            {
                return null;
            }

            return autoProvisioningInfo;
        }
    }
}
