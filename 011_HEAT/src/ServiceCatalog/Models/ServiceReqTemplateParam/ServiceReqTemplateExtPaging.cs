/*
 * One page of ServiceReqTemplateExt records: Templates starts empty, and TotalCount is a separate
 * field, not derived from the list's length.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplateParam
{
    [Serializable]
    public class ServiceReqTemplateExtPaging
    {
        public List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateExt> Templates = new List<global::HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateExt>();
        public int TotalCount;
    }
}
