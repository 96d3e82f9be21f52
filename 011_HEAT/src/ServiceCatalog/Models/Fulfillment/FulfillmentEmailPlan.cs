using System;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentEmailPlan : FulfillmentDefinition
    {
        public const string PlanType = "Email";

        public override string FulfillmentPlanType => PlanType;

        public string strTo { get; set; }

        public string strSubject { get; set; }

        public string strBody { get; set; }
    }
}
