using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceController
    {
        private const string ServicesInTenantDatabase = "Services are stored in the tenant database (CI#Service).";

        public static CIServiceData GetServiceByIdOrName(string serviceId, string serviceName, ISessionContext sessionContext)
        {
            throw new NotImplementedException(ServicesInTenantDatabase);
        }

        public static List<CIServiceData> GetServicesByCategory(string categoryId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(ServicesInTenantDatabase);
        }

        public static List<Array> GetServices(ISessionContext sessionContext, string query, bool includeAll)
        {
            throw new NotImplementedException(ServicesInTenantDatabase);
        }
    }
}
