/*
 * Reads a SAML response sent as form parameters; subclasses decide how a named parameter is
 * fetched.
 */
using System;
using System.Text;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public abstract class SamlResponsePostBinding : ISamlResponseBinding
    {
        public const string ResponseParameterName = "SAMLResponse";
        public const string RelayStateParameterName = "RelayState";

        protected abstract string GetParameter(string paramName);

        public SamlRawResponse ReadResponse()
        {
            var encoded = GetParameter(ResponseParameterName);
            // A missing or empty SAMLResponse parameter returns null instead of throwing.
            if (string.IsNullOrEmpty(encoded))
            {
                return null;
            }

            // The value is Base64-decoded and read as UTF-8; malformed Base64 makes Convert throw
            // a FormatException.
            return new SamlRawResponse
            {
                ResponseXml = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)),
                RelayState = GetParameter(RelayStateParameterName)
            };
        }
    }
}
