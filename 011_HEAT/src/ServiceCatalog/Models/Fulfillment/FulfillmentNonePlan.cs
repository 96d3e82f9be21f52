/*
 * Fulfillment plan of type "None" that adds no fields to the base; Factory.New returns it for
 * "None".
 */
using System;
using DataLayer.Mapping;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentNonePlan : FulfillmentDefinition
    {
        public const string PlanType = "None";

        [BOField]
        public override string FulfillmentPlanType => PlanType;
    }
}
