/*
 * Pairs the secure and allowed URL detection settings with a separate URL match list for custom
 * HTTP status codes.
 */
using Uno.Authentication.Middleware.SecureUrl;

namespace Uno.Authentication.Middleware
{
    public class InitSecurityControllerOptions
    {
        public SecureUrlDetectionOptions SecureUrlOptions { get; set; }

        public UrlMatchingOptions CustomHttpStatusCodeOptions { get; set; }
    }
}
