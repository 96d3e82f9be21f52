using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Annotations;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public static class SamlAttributes
    {
        /// <summary>
        /// Defines well known SAML attributes
        /// </summary>
        public enum WellKnownAttributes
        {
            Upn,
            Email,
            FirstName,
            LastName
        }

        public static readonly IReadOnlyDictionary<WellKnownAttributes, string> DefaultValues =
            new ReadOnlyDictionary<WellKnownAttributes, string>(new Dictionary<WellKnownAttributes, string>()
            {
                {
                    WellKnownAttributes.Upn, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn"
                },
                {
                    WellKnownAttributes.Email, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"
                },
                {
                    WellKnownAttributes.FirstName, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname"
                },
                {
                    WellKnownAttributes.LastName, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname"
                },

            });

        /// <summary>
        /// Ensures that existing attribute value set has all required attribute names.
        /// </summary>
        /// <param name="existingValues">Existing attribute values.  Can be null.</param>
        /// <returns>Returns dictionary of <see cref="WellKnownAttributes"/> to attribute name.  If <paramref name="existingValues"/> does not include a certain required value then default value will be set for this attribute.</returns>
        public static IDictionary<WellKnownAttributes, string> EnsureAttributeValues(IDictionary<WellKnownAttributes, string> existingValues)
        {
            Dictionary<WellKnownAttributes, string> result;
            if (existingValues != null)
            {
                result = new Dictionary<WellKnownAttributes, string>(existingValues);
            }
            else
            {
                result = new Dictionary<WellKnownAttributes, string>();
            }

            foreach (var defaultValue in DefaultValues)
            {
                if (!result.ContainsKey(defaultValue.Key))
                {
                    result[defaultValue.Key] = defaultValue.Value;
                }
            }

            return result;
        }
    }
}
