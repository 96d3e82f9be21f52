/*
 * Adds a settable array of tenant IDs to the fields of the base subscription response.
 */
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ServiceAPI.EventSubscription
{
    public class SubscriptionTenantsResponse : SubscriptionResponse
    {
        public string[] TenantIds
        {
            get;
            set;
        }
    }
}
