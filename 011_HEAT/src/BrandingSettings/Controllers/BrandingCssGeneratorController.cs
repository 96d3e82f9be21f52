using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.BrandingSettings.Enums;
using MetaDataDefinition.Revisions.R1.Draft;

namespace HEAT.BrandingSettings.Controllers
{
    public static class BrandingCssGeneratorController
    {
        public static string GetCssFromDefinition(ApplicationTypeDefinition applicationType, Dictionary<string, object> definition)
        {
            throw new NotImplementedException("Branding CSS is compiled from the product's SCSS templates.");
        }

        public static string GetCssForApplicationFromSetting(ApplicationTypeDefinition applicationType, ISessionContext sessionContext, string host, string role)
        {
            var setting = BrandingSettingsController.GetLastHierarchySetting(applicationType.ApplicationType, host, role, sessionContext);
            if (setting == null || string.IsNullOrEmpty(setting.Definition))
                return string.Empty;
            var definition = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(setting.Definition);
            return GetCssFromDefinition(applicationType, definition);
        }
    }
}
