/*
 * Static class Constants in the RestAPI base namespace, with no members.
 */
namespace SaaS.WebUI.RestAPI.Base
{
    public static class Constants
    {
    }
}
