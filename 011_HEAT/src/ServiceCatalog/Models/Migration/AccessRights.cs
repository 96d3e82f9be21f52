using System;
using System.Collections.Generic;
using DataLayer;

namespace HEAT.ServiceCatalog.Models.Migration
{
    public static class AccessRights
    {
        public class MigrationResult
        {
            public List<string> errorMessages { get; set; } = new List<string>();
        }

        public static MigrationResult MigrateToAccessRights(ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException("Migrating offering access rights rewrites the tenant's Frs_ServiceCatalog_Access records.");
        }
    }
}
