using System.Security.Claims;
using System.Security.Principal;

namespace Uno.Authentication.Middleware
{
    public class HeatOwinAuthConfig
    {
        public HeatOwinAuthConfig(HeatOwinOptions options, IAccessTokenClient accessTokenClient)
        {
            Options = options;
            AccessTokenClient = accessTokenClient;
        }

        public HeatOwinOptions Options { get; }

        public IAccessTokenClient AccessTokenClient { get; }

        /// <summary>
        /// Forgets the tokens cached for the identity; the cache is keyed by the subject of the identity.
        /// </summary>
        public void ClearAuthCache(IIdentity identity)
        {
            string subject = (identity as ClaimsIdentity)?.FindFirst("sub")?.Value;
            if (!string.IsNullOrEmpty(subject))
            {
                Options?.AccessToken?.TokenCache?.Remove(subject);
            }
        }
    }
}
