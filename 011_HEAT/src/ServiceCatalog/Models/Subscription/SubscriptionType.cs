/*
 * Four subscription kinds, two of them OrgUnit and Location.
 */
namespace HEAT.ServiceCatalog.Models.Subscription
{
    public enum SubscriptionType
    {
        Subscription,
        SubscriptionWithFulfillment,
        OrgUnit,
        Location
    }
}
