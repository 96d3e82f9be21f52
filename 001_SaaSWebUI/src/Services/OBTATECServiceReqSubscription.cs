/*
 * Builds a flat copy of an scServiceReqSubscription, the shape returned by the package-data
 * response. The converting constructor copies the subscription's identifying and descriptive
 * strings, then AppendServiceReqParameters turns every parameter from every category into an entry
 * of lstParameters in category order. The mapping repeats the one in OBTATECServiceReqRequest
 * field for field, so a parameter field added to one needs the same line in the other.
 */
using System.Collections.Generic;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Models.ServiceReq;

namespace SaaS.WebUI.Services
{
    public class OBTATECServiceReqSubscription
    {
        public string strSubscriptionRecId;
        public string strDateSubscribed;
        public string strOrgUnitId;
        public string strName;
        public string strItem;
        public string strDescription;
        public string strServiceName;
        public string strRecId;
        /// <summary>
        /// Initialized empty; the append step adds to it without clearing.
        /// </summary>
        public List<OBTATECServiceReqTemplateParam> lstParameters = new List<OBTATECServiceReqTemplateParam>();

        /// <summary>
        /// For categories of 1, 4 and 0 parameters the list ends with 5 entries; an empty category
        /// adds none, but a null category list or null lstParameters throws NullReferenceException.
        /// </summary>
        void AppendServiceReqParameters(List<scServiceReqTemplateParamCategory> srtParamCategories)
        {
            foreach (scServiceReqTemplateParamCategory cat in srtParamCategories)
            {
                foreach (HEAT.ServiceCatalog.Models.ServiceReqTemplateParam.scServiceReqTemplateParam par in cat.lstParameters)
                {
                    // The list fields validationConstraints and triggerFields are shared by
                    // reference with the source parameter, not duplicated.
                    OBTATECServiceReqTemplateParam  parItem = new OBTATECServiceReqTemplateParam()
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

        public OBTATECServiceReqSubscription()
        {

        }

        /// <summary>
        /// strDateSubscribed is copied as a string without parsing; scsrs and its category list
        /// must be non-null.
        /// </summary>
        public OBTATECServiceReqSubscription(scServiceReqSubscription scsrs)
        {
            strSubscriptionRecId = scsrs.strSubscriptionRecId;
            strDateSubscribed = scsrs.strDateSubscribed;
            strOrgUnitId = scsrs.strOrgUnitId;
            strName = scsrs.strName;
            strItem = scsrs.strItem;
            strDescription = scsrs.strDescription;
            strServiceName = scsrs.strServiceName;
            strRecId = scsrs.strRecId;

            AppendServiceReqParameters(scsrs.lstParamCategories);
        }
    }
}
