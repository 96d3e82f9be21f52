/*
 * Options holding an auth-code exchange switch, which is on by default, and the ITokenCache to
 * use.
 */
using Uno.Authentication.Token;

namespace Uno.Authentication.Middleware
{
    public class InitAccessTokenRetrieveOptions
    {
        public bool AutoExchangeAuthCode { get; set; } = true;

        public ITokenCache TokenCache { get; set; }
    }
}
