using System;
using DataLayer;

namespace ActionShared.Helpers.Integration
{
    public static partial class IntegrationHelper
    {
        public static void deleteExportIntegration(string actionId, string scheduleId, ISessionContext context)
        {
            throw new NotImplementedException();
        }
    }
}
