/*
 * Loads English layout translations into a map from layout name to property name to text, both
 * keys ignoring case. Only records of the layout object type and culture en-US are read; a record
 * without a layout or property name is skipped, and a repeated property keeps the last value read.
 * The number of layouts found is logged.
 */
namespace DataLayer.MetadataPatches
{
    using System;
    using System.Collections.Generic;

    public partial class LayoutToolbarItemTranslationPatch
    {
        /// <summary>
        /// ObjectType value that marks a translation record as belonging to a layout.
        /// </summary>
        private const string LayoutTranslationsObjectType = "Bradalin_def_businessobjectlayouts";
        private const string EnglishCulture = "en-US";

        private static Dictionary<string, Dictionary<string, string>> GetTransalations(IConnection connection, SimpleLogger logger)
        {
            var translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            using (var query = new Query { Connection = connection })
            {
                query.AddTable("Bradalin_def_translations");
                query.AddFields("ObjectName", "PropertyName", "InEnglish");
                query.AddWhere(r => r.tf["ObjectType"] == LayoutTranslationsObjectType && r.tf["Culture"] == EnglishCulture);

                foreach (var record in query)
                {
                    var layoutName = record.tf["ObjectName"].FetchString();
                    var propertyName = record.tf["PropertyName"].FetchString();
                    if (string.IsNullOrEmpty(layoutName) || string.IsNullOrEmpty(propertyName))
                    {
                        continue;
                    }

                    Dictionary<string, string> layoutTranslations;
                    if (!translations.TryGetValue(layoutName, out layoutTranslations))
                    {
                        layoutTranslations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        translations.Add(layoutName, layoutTranslations);
                    }
                    // The indexer, not Add, so a repeated property does not throw.
                    layoutTranslations[propertyName] = record.tf["InEnglish"].FetchString();
                }
            }

            logger.Log("{0} layouts have English translations.", translations.Count.ToString());
            return translations;
        }
    }
}
