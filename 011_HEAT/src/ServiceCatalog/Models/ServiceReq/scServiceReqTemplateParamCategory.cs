/*
 * Serializable group of template parameters; RequestFieldResolver flattens the lstParameters of
 * every non-null category it receives into one lookup by parameter name.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReq
{
    [Serializable]
    public class scServiceReqTemplateParamCategory
    {
        public string strRecId;
        public string strName;
        public string strDisplayName;
        public bool isRowAligner;
        public List<ServiceReqTemplateParam.scServiceReqTemplateParam> lstParameters = new List<ServiceReqTemplateParam.scServiceReqTemplateParam>();
    }
}
