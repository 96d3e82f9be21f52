/*
 * Makes sure each localized field name is present in the item's value group for the source table,
 * adding missing names with a null value and leaving existing values untouched; null inputs return
 * silently.
 */
using System.Collections.Generic;

namespace ServiceManager.ElasticSearch.Localization
{
    public static class ElasticSearchLocalizationManager
    {
        public static void ProcessItemTranslations<TRow>(List<string> localizedFields, ElasticSearchSearchItem item, TRow row, ElasticSearchSourceConfig sourceConfig, string sourceAlias)
        {
            if (item == null || sourceConfig == null || localizedFields == null || item.Data == null)
            {
                return;
            }

            Dictionary<string, object> values;
            // The group is chosen by the source's TableRef, otherwise the item's; when no group
            // matches, nothing is added.
            if (!item.Data.TryGetValue(sourceConfig.TableRef ?? item.TableRef ?? string.Empty, out values))
            {
                return;
            }

            foreach (var field in localizedFields)
            {
                if (!values.ContainsKey(field))
                {
                    values[field] = null;
                }
            }
        }
    }
}
