/*
 * An options type with no members, so its instances carry no settings.
 */
namespace Uno.Authentication.Middleware
{
    public class InitSsoBrowserAuthOptions
    {
    }
}
