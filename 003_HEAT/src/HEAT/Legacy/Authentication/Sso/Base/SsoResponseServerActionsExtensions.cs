using System;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public static class SsoResponseServerActionsExtensions
    {
        public static HeatUserLookupResult AutoProvisionUser(this ISsoResponseServerActions serverActions, string tenantId, string externalLoginId,
            AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
        {
            if (serverActions == null)
            {
                throw new ArgumentNullException(nameof(serverActions));
            }

            logger.LogDebug("Auto-provisioning", "Auto-provisioning of '{0}' is not available for tenant '{1}'.", externalLoginId, tenantId);
            return new HeatUserLookupResult { Provider = providerInfo };
        }
    }
}
