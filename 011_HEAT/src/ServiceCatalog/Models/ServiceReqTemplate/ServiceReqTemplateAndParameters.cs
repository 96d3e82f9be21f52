/*
 * Bundles one ServiceReqTemplateExt with its request parameters; RequestParameters starts as an
 * empty list while ServiceReqTemplate stays null until assigned.
 */
using System;
using System.Collections.Generic;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateAndParameters
    {
        public ServiceReqTemplateExt ServiceReqTemplate;
        public List<scServiceReqTemplateParam> RequestParameters = new List<scServiceReqTemplateParam>();
    }
}
