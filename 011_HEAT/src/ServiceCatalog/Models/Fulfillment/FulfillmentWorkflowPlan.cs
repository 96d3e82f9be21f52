/*
 * Fulfillment plan of type "Workflow" that adds a workflow id; Factory.New creates it when given
 * exactly that type string.
 */
using System;
using DataLayer.Mapping;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentWorkflowPlan : FulfillmentDefinition
    {
        public const string PlanType = "Workflow";

        [BOField]
        public override string FulfillmentPlanType => PlanType;

        [SerializableField]
        public string strWorkflowId;
    }
}
