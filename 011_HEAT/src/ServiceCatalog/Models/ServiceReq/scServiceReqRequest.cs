/*
 * Serializable service request record kept as public fields: identifiers, display text, pricing
 * and recurrence values, delivery and fulfillment details, nullable dates, and lists of template
 * parameters and parameter categories that start empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReq
{
    [Serializable]
    public class scServiceReqRequest
    {
        public string strRecId;
        public string strSubscriptionRecId;
        public string strCustomerLocation;
        public string strRequestRecId;
        public string strRequestNum;
        public string strName;
        public string strItem;
        public string strDescription;
        public string strStatus;
        public string strUrgency;
        public string strByEmployee;
        public string strCreatedBy;
        public string strUpdatedBy;
        public string strFulfillmentPlanType;
        /// <summary>
        /// Prices use decimal, which holds values such as 0.1 exactly instead of as a binary
        /// floating-point approximation.
        /// </summary>
        public decimal fPrice;
        public decimal fRecurPrice;
        public decimal fTotalPrice;
        public decimal fTotalRecurPrice;
        public int nRecurPeriod;
        public int nDeliveryCommitment;
        public bool isFulfilled;
        /// <summary>
        /// Nullable, so an absent date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? DateSubmitted;
        public DateTime? DateUpdated;
        public DateTime? DateDelivery;
        public List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateParam> lstParameters = new List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateParam>();
        public List<scServiceReqTemplateParamCategory> lstParamCategories = new List<scServiceReqTemplateParamCategory>();
    }
}
