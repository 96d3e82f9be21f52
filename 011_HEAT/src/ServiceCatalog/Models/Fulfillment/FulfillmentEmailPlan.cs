/*
 * Fulfillment plan of type "Email" that carries the recipient, subject and body as serializable
 * fields; Factory.New returns it for exactly that type string.
 */
using System;
using DataLayer.Mapping;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public class FulfillmentEmailPlan : FulfillmentDefinition
    {
        public const string PlanType = "Email";

        [BOField]
        public override string FulfillmentPlanType => PlanType;

        [SerializableField]
        public string strTo;

        [SerializableField]
        public string strSubject;

        [SerializableField]
        public string strBody;
    }
}
