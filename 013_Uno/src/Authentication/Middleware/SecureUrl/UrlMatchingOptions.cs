/*
 * Three ways to match a URL: exact paths, path prefixes and path patterns.
 */
namespace Uno.Authentication.Middleware.SecureUrl
{
    public class UrlMatchingOptions
    {
        public string[] UrlPath { get; set; }

        public string[] PathPrefixes { get; set; }

        public string[] PathPatterns { get; set; }
    }
}
