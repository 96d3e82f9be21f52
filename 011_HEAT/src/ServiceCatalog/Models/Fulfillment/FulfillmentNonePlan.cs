using System;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentNonePlan : FulfillmentDefinition
    {
        public const string PlanType = "None";

        public override string FulfillmentPlanType => PlanType;
    }
}
