using System;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqParamController
    {
        public static void GetServiceReqParameters(string templateId, scServiceReqRequest request, bool withValues, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Request parameters are stored in the tenant database (ServiceReqParam).");
        }
    }
}
