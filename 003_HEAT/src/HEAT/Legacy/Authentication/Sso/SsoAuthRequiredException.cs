/*
 * Exception carrying the SSO login that has to complete external authentication. Its message names
 * the provider, or falls back to a generic phrase when the login or its provider name is null.
 */
using System;
using System.Runtime.Serialization;

namespace HEAT.Legacy.Authentication.Sso
{
    [Serializable]
    public class SsoAuthRequiredException : Exception
    {
        public SsoAuthRequiredException()
        {
        }

        public SsoAuthRequiredException(SsoLogin authInfo)
            : base("External authentication is required for " + (authInfo?.ProviderName ?? "the login"))
        {
            AuthInfo = authInfo;
        }

        protected SsoAuthRequiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public SsoLogin AuthInfo { get; private set; }
    }
}
