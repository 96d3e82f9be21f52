/*
 * Turns a URL string into a resolved URL for the identity server.
 */
namespace SaaS.WebUI.IdentityServer
{
    public interface IOIDCUrlResolver
    {
        string ResolveUrl(string url);
    }
}
