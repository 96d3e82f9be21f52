/*
 * Read paths for vendor integration configs that remove the client secret before returning them.
 * Both methods fetch through the handler and then set ClientSecret to null on each returned
 * config.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public static class VendorIntegrationHandlerExtensions
    {
        public static async Task<List<VendorIntegrationConfigDto>> ViewVendorIntegrationConfig(this IVendorIntegrationHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var configs = await handler.GetAllVendorIntegrationConfig().ConfigureAwait(false);
            if (configs != null)
            {
                // The configs are changed in place, so the objects the handler returned are the
                // ones that lose their secret.
                foreach (var config in configs)
                    HideSecret(config);
            }
            return configs;
        }

        public static async Task<VendorIntegrationConfigDto> ViewVendorIntegrationConfigOnRecID(this IVendorIntegrationHandler handler, string recId)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var config = await handler.GetAllVendorIntegrationConfigOnRecId(recId).ConfigureAwait(false);
            // A null config passes through HideSecret and is returned as null, without an
            // exception.
            return HideSecret(config);
        }

        private static VendorIntegrationConfigDto HideSecret(VendorIntegrationConfigDto config)
        {
            if (config != null)
                config.ClientSecret = null;
            return config;
        }
    }
}
