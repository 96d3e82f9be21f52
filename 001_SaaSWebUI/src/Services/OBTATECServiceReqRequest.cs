/*
 * Builds a flat copy of an scServiceReqRequest, the shape returned by the request-data and submit
 * responses. The converting constructor copies each scalar field one by one, then calls
 * AppendServiceReqParameters, which walks the source's parameter categories and turns every
 * parameter into an OBTATECServiceReqTemplateParam in lstParameters. Category grouping is dropped;
 * order follows category order, then parameter order within each category.
 */
using HEAT.ServiceCatalog.Models.ServiceReq;
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECServiceReqRequest
    {
        public string strRequestRecId;
        public string strRequestNum;
        public decimal fTotalPrice;
        public decimal fTotalRecurPrice;
        public string strByEmployee;
        public string strFulfillmentPlanType;
        public string strUrgency;
        public DateTime? DateSubmitted;
        public DateTime? DateUpdated;
        public string strUpdatedBy;
        public DateTime? DateDelivery;
        public string strSubscriptionRecId;
        public bool isFulfilled;
        public string strName;
        public string strItem;
        public string strDescription;
        public decimal fPrice;
        public decimal fRecurPrice;
        public int nRecurPeriod;
        public int nDeliveryCommitment;
        public string strStatus;
        public string strCreatedBy;
        public string strRecId;
        /// <summary>
        /// Starts empty so the parameterless constructor yields an empty list and the append step
        /// can add without a null check; entries are only appended, never cleared, so running the
        /// append twice would duplicate them.
        /// </summary>
        public List<OBTATECServiceReqTemplateParam> lstParameters = new List<OBTATECServiceReqTemplateParam>();

        /// <summary>
        /// Flattens nested categories: for two categories holding 3 and 2 parameters, lstParameters
        /// gains 5 entries, the first category's three first. A null category list, or a null
        /// lstParameters inside a category, throws NullReferenceException at the foreach.
        /// </summary>
        void AppendServiceReqParameters(List<scServiceReqTemplateParamCategory> srtParamCategories)
        {
            foreach (scServiceReqTemplateParamCategory cat in srtParamCategories)
            {
                foreach (HEAT.ServiceCatalog.Models.ServiceReqTemplateParam.scServiceReqTemplateParam par in cat.lstParameters)
                {
                    // Strings and flags carry over as values, but validationConstraints and
                    // triggerFields are list references, so the new item shares those lists with
                    // the source parameter.
                    OBTATECServiceReqTemplateParam parItem = new OBTATECServiceReqTemplateParam()
                    {
                        strName = par.strName,
                        strLabel = par.strLabel,
                        strDescription = par.strDescription,
                        strType = par.strType,
                        bAllowSelectByUser = par.bAllowSelectByUser,
                        bDBValidated = par.bDBValidated,
                        strRequiredExpression = par.strRequiredExpression,
                        isCalculated = par.isCalculated,
                        autoFillOnlyWhenEmpty = par.autoFillOnlyWhenEmpty,
                        strValidationListRecId = par.strValidationListRecId,
                        strValidationListTableRef = par.strValidationListTableRef,
                        bIsHidden = par.bIsHidden,
                        strRecId = par.strRecId,
                        validationConstraints = par.validationConstraints,
                        strValidationConstraints = par.strValidationConstraints,
                        strAutoFillExpression = par.strAutoFillExpression,
                        triggerFields = par.triggerFields,
                        strTriggerFields = par.strTriggerFields,
                        strDefaultValue = par.strDefaultValue
                    };

                    lstParameters.Add(parItem);
                }

            }
        }

        /// <summary>
        /// Leaves every field at its default, with lstParameters empty.
        /// </summary>
        public OBTATECServiceReqRequest()
        {

        }

        /// <summary>
        /// Copies each source field, including nullable dates and decimal prices, then appends
        /// parameters last; scsrr and its lstParamCategories must be non-null.
        /// </summary>
        public OBTATECServiceReqRequest(scServiceReqRequest scsrr)
        {
            strRequestRecId = scsrr.strRequestRecId;
            strRequestNum = scsrr.strRequestNum;
            fTotalPrice = scsrr.fTotalPrice;
            fTotalRecurPrice = scsrr.fTotalRecurPrice;
            strByEmployee = scsrr.strByEmployee;
            strFulfillmentPlanType = scsrr.strFulfillmentPlanType;
            strUrgency = scsrr.strUrgency;
            DateSubmitted = scsrr.DateSubmitted;
            DateUpdated = scsrr.DateUpdated;
            strUpdatedBy = scsrr.strUpdatedBy;
            DateDelivery = scsrr.DateDelivery;
            strSubscriptionRecId = scsrr.strSubscriptionRecId;
            isFulfilled = scsrr.isFulfilled;
            strName = scsrr.strName;
            strItem = scsrr.strItem;
            strDescription = scsrr.strDescription;
            fPrice = scsrr.fPrice;
            fRecurPrice = scsrr.fRecurPrice;
            nRecurPeriod = scsrr.nRecurPeriod;
            nDeliveryCommitment = scsrr.nDeliveryCommitment;
            strStatus = scsrr.strStatus;
            strCreatedBy = scsrr.strCreatedBy;
            strRecId = scsrr.strRecId;

            AppendServiceReqParameters(scsrr.lstParamCategories);
        }
    }
}
