/*
 * Serializable full template data: descriptive strings, a status string, a fulfillment definition,
 * its parameters and category strings. Both lists start empty; FulfillmentAction stays null until
 * set. scServiceReqDraft derives from it and adds strOrigRecId.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateData
    {
        public string strRecId;
        public string strName;
        public string strDescription;
        public string strIcon;
        public string strStatus;
        public Fulfillment.FulfillmentDefinition FulfillmentAction;
        public List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplateParam.scServiceReqTemplateParam> lstParameters = new List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplateParam.scServiceReqTemplateParam>();
        public List<string> lstCategories = new List<string>();
    }
}
