/*
 * Maps a fulfillment plan type string to a new instance of the matching FulfillmentDefinition
 * subclass, so a plan can be built from a stored type value.
 */
using System;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    public static class Factory
    {
        public static FulfillmentDefinition New(string fulfillmentPlanType)
        {
            // Matching is exact and case-sensitive against each subclass's PlanType constant:
            // "Email" yields a FulfillmentEmailPlan, while "email", null or any other value falls
            // to the default and throws ArgumentException.
            switch (fulfillmentPlanType)
            {
                case FulfillmentNonePlan.PlanType:
                    return new FulfillmentNonePlan();
                case FulfillmentWorkflowPlan.PlanType:
                    return new FulfillmentWorkflowPlan();
                case FulfillmentEmailPlan.PlanType:
                    return new FulfillmentEmailPlan();
                case FulfillmentQuickActionPlan.PlanType:
                    return new FulfillmentQuickActionPlan();
                default:
                    throw new ArgumentException("Unknown fulfillment plan type: " + fulfillmentPlanType, nameof(fulfillmentPlanType));
            }
        }
    }
}
