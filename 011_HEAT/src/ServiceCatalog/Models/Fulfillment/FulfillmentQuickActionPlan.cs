/*
 * Fulfillment plan of type "QuickAction" that adds a quick action id; Factory.New creates it when
 * given exactly that type string.
 */
using System;
using DataLayer.Mapping;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentQuickActionPlan : FulfillmentDefinition
    {
        public const string PlanType = "QuickAction";

        [BOField]
        public override string FulfillmentPlanType => PlanType;

        [SerializableField]
        public string strQuickActionId;
    }
}
