/*
 * Two URL match lists: the URLs to secure and the URLs to allow.
 */
namespace Uno.Authentication.Middleware.SecureUrl
{
    public class SecureUrlDetectionOptions
    {
        public UrlMatchingOptions Secure { get; set; }

        public UrlMatchingOptions Allow { get; set; }
    }
}
