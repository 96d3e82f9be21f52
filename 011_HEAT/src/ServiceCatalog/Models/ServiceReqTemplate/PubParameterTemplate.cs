/*
 * Serializable template holding strRecId, name and description plus a list of
 * scServiceReqTemplateParam entries, empty but not null when newly constructed.
 */
using System;
using System.Collections.Generic;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class PubParameterTemplate
    {
        public string strRecId;
        public string strName;
        public string strDescription;
        public List<scServiceReqTemplateParam> lstParameters = new List<scServiceReqTemplateParam>();
    }
}
