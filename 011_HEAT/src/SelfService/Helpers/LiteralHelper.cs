/*
 * Looks up localized strings in the application's Strings resources for the session's language.
 * When keys are given, only those keys are returned. With no keys, the whole resource set is
 * returned only when netLayer is true, and an empty dictionary otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using DataLayer;

namespace HEAT.SelfService.Helpers
{
    public static class LiteralHelper
    {
        public static Dictionary<string, string> GetLiterals(ISessionContext context, List<string> keys, bool netLayer = false)
        {
            // The ordinal comparer makes keys case-sensitive.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var culture = GetCulture(context);
            var resourceManager = global::Resources.Strings.ResourceManager;

            if (keys != null && keys.Count > 0)
            {
                // Empty and duplicate keys are skipped. A key with no resource is left out of the
                // result rather than mapped to null.
                foreach (var key in keys.Where(k => !string.IsNullOrEmpty(k)).Distinct())
                {
                    var value = resourceManager.GetString(key, culture);
                    if (value != null)
                        result[key] = value;
                }
                return result;
            }

            if (!netLayer)
                return result;

            // The true arguments load the set on demand and fall back to a parent culture's set
            // when the exact culture has none.
            var resourceSet = resourceManager.GetResourceSet(culture, true, true);
            if (resourceSet == null)
                return result;

            foreach (DictionaryEntry entry in resourceSet)
            {
                var value = entry.Value as string;
                if (value != null)
                    result[entry.Key.ToString()] = value;
            }
            return result;
        }

        private static CultureInfo GetCulture(ISessionContext context)
        {
            // The language pack wins over the language id. With no context, no name, or a name
            // .NET does not know, the current UI culture is used.
            var name = context == null ? null : (context.LanguagePack() ?? context.LanguageId());
            if (string.IsNullOrEmpty(name))
                return CultureInfo.CurrentUICulture;
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentUICulture;
            }
        }
    }
}
