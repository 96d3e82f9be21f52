/*
 * Wraps an RSA key as an IdentityModel SecurityToken, exposing it as both SecurityKey and
 * SigningKey, valid from construction until one day before DateTime.MaxValue.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Security.Cryptography;

using DataLayer;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
    public class RsaSecurityToken : SecurityToken
    {
        string id;
        DateTime effectiveTime;
        RSA rsa;
        SecurityKey securityKey;
        DateTime validTo;

        public override string Id => id;
        public override DateTime ValidFrom => effectiveTime;
        public override DateTime ValidTo => validTo;
        public override SecurityKey SecurityKey => securityKey;
        public RSA Rsa => rsa;
        /// <summary>
        /// Reading Issuer always throws NotSupportedException.
        /// </summary>
        public override string Issuer => throw new NotSupportedException();
        public override SecurityKey SigningKey
        {
            get
            {
                // Builds a new RsaSecurityKey on each read instead of returning the cached
                // securityKey; the setter ignores assigned values.
                return new RsaSecurityKey(rsa);
            }

            set
            {
            }
        }

        public RsaSecurityToken(RSA rsa, string id)
        {
            // Both checks run before any field is set.
            if (rsa == null)
            {
                throw new NullValueException();
            }

            if (id == null)
            {
                throw new NullValueException();
            }

            this.rsa = rsa;
            this.id = id;

            this.securityKey = new RsaSecurityKey(rsa);

            effectiveTime = DateTime.UtcNow;
            // One day short of MaxValue, so adding up to a day to ValidTo stays in range.
            validTo = new DateTime(DateTime.MaxValue.Ticks - TimeSpan.TicksPerDay, DateTimeKind.Utc);

            GC.SuppressFinalize(this);
        }
    }
}
