/*
 * Converts a provider-type string to the enum without throwing.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso
{
    public static class ExternalAuthenticationTypeUtils
    {
        public static ExternalAuthenticationType ParseProviderType(string providerType)
        {
            if (string.IsNullOrWhiteSpace(providerType))
                return ExternalAuthenticationType.None;

            ExternalAuthenticationType result;
            // The input is trimmed and matched without regard to case. Numeric text such as "99"
            // parses but fails IsDefined, so it returns None, as do unknown names and blank input.
            return Enum.TryParse(providerType.Trim(), true, out result) && Enum.IsDefined(typeof(ExternalAuthenticationType), result)
                ? result
                : ExternalAuthenticationType.None;
        }
    }
}
