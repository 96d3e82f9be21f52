/*
 * Holds the REST API namespace string as a shared constant.
 */
namespace SaaS.WebUI.Hider.Common
{
    public static class Flags
    {
        public const string RestAPINameSpace = "SaaS.WebUI.RestAPI";
    }
}
