using System;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentQuickActionPlan : FulfillmentDefinition
    {
        public const string PlanType = "QuickAction";

        public override string FulfillmentPlanType => PlanType;

        public string strQuickActionId { get; set; }
    }
}
