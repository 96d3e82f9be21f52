/*
 * Gives the access token for the request's signed-in identity, asynchronously.
 */
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public interface IAccessTokenClient
    {
        Task<string> GetAccessToken(IOwinContext context);
    }
}
