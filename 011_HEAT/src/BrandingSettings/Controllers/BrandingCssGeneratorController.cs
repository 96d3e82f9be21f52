/*
 * Turns a stored branding definition into a CSS :root block of custom properties.
 * GetCssForApplicationFromSetting finds the setting for the application and role and parses its
 * JSON Definition into a dictionary. GetCssFromDefinition then renders one property per scalar
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DataLayer;
using HEAT.BrandingSettings.Enums;
using MetaDataDefinition.Revisions.R1.Draft;

namespace HEAT.BrandingSettings.Controllers
{
    public static class BrandingCssGeneratorController
    {
        public static string GetCssFromDefinition(ApplicationTypeDefinition applicationType, Dictionary<string, object> definition)
        {
            // the definition's values (colours, sizes, image urls) as the CSS variables that the application's styles read;
            // the mapping file, where there is one, names the variable of each definition key it styles
            var mapping = File.Exists(applicationType.MappingPath)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(applicationType.MappingPath))
                : null;
            var css = new StringBuilder(":root {\n");
            foreach (var item in definition ?? new Dictionary<string, object>())
            {
                string name = item.Key;
                // Only strings, whole numbers (long) and doubles are written; nested objects,
                // arrays, booleans and nulls are skipped. With a mapping, keys it lacks are
                // skipped and the rest are renamed; without one, each key is used as is.
                if ((item.Value is string || item.Value is long || item.Value is double) && (mapping == null || mapping.TryGetValue(item.Key, out name)))
                    css.AppendFormat(CultureInfo.InvariantCulture, "  --{0}: {1};\n", name, item.Value);
            }
            return css.Append("}\n").ToString();
        }

        public static string GetCssForApplicationFromSetting(ApplicationTypeDefinition applicationType, ISessionContext sessionContext, string host, string role)
        {
            var setting = BrandingSettingsController.GetLastHierarchySetting(applicationType.ApplicationType, host, role, sessionContext);
            // A missing setting or an empty definition yields an empty string, not an empty :root
            // block.
            if (setting == null || string.IsNullOrEmpty(setting.Definition))
                return string.Empty;
            var definition = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(setting.Definition);
            return GetCssFromDefinition(applicationType, definition);
        }
    }
}
