using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceLevelPackage;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceLevelPackageController
    {
        private const string PackagesInTenantDatabase = "Service level packages are stored in the tenant database.";

        public static List<string> GetPackagesIdCurrentUserSubscribedTo(ISessionContext sessionContext)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }

        public static List<scServiceLevelPackage> GetPackagesByServiceId(string serviceId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }

        public static object GetPackagesDataByServiceAndOrgUnit(ISessionContext sessionContext, IConnection connection, string serviceId, string orgUnitId, bool includeAll)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }

        public static List<scServiceLevelPackage> GetServiceLevelPackagesByRequestTemplate(string requestTemplateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }

        public static List<string> GetNearestPackageTemplatesIds(ISessionContext sessionContext)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }

        public static PackageInfo GetPackageInfo(string packageId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(PackagesInTenantDatabase);
        }
    }
}
