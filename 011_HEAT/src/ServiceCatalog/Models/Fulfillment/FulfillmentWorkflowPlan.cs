using System;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentWorkflowPlan : FulfillmentDefinition
    {
        public const string PlanType = "Workflow";

        public override string FulfillmentPlanType => PlanType;

        public string strWorkflowId { get; set; }
    }
}
