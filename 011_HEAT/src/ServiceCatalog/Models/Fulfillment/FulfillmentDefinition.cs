/*
 * Abstract base of the fulfillment plans: a business object record whose subclasses report their
 * plan type, carrying the request template id.
 */
using System;
using DataLayer.Mapping;

namespace HEAT.ServiceCatalog.Models.Fulfillment
{
    [Serializable]
    public abstract class FulfillmentDefinition : BusinessObjectRecord
    {
        public abstract string FulfillmentPlanType { get; }

        [SerializableField]
        public string strServiceReqTemplateId;
    }
}
