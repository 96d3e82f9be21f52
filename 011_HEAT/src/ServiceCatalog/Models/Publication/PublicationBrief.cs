/*
 * Serializable summary of a published offering kept as public fields, with category strings and
 * parameter summaries in lists that start empty; the parameter summary type is nested inside
 * ServiceReqTemplateParam.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Publication
{
    [Serializable]
    public class PublicationBrief
    {
        public string strRecId;
        public string strName;
        public string strDescription;
        public string strStatus;
        public string strIcon;
        public List<string> lstCategories = new List<string>();
        public List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateParam.PublicationParameterBrief> lstParameters = new List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateParam.PublicationParameterBrief>();
    }
}
