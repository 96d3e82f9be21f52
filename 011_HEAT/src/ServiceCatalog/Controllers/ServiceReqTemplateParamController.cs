using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqTemplateParamController
    {
        public static List<scServiceReqTemplateParam> GetScServiceReqTemplateParam(string templateId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Offering parameters are stored in the tenant database (ServiceReqTemplateParam).");
        }
    }
}
