/*
 * Supplies a generic message for a failed request, passed through S._S each time the property is
 * read.
 */
namespace SaaS.WebUI.RestAPI.Resources
{
    public static class CommonResources
    {
        public static string IsmCommonErrorMessage => S._S("An error occurred while processing the request. Please contact your administrator.");
    }
}
