/*
 * Two URL match lists for role selection: the URLs to secure and the URLs to allow.
 */
using Uno.Authentication.Middleware.SecureUrl;

namespace Uno.Authentication.Middleware.RoleSelection
{
    public class RoleSecureUrlDetectionOptions
    {
        public UrlMatchingOptions Secure { get; set; }

        public UrlMatchingOptions Allow { get; set; }
    }
}
