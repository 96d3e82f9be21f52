/*
 * Reads the translations table on a connection that the caller opens and owns.
 * GetCulturesForObject lists the distinct non-empty cultures for an object type, optionally
 * narrowed to one object name. GetTranslationKeys returns the property names translated for one
 * object in one culture. Each method disposes only its own Query and leaves the connection open.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class Maintenance
    {
        private const string TranslationsTable = "Bradalin_def_translations";

        /// <summary>
        /// Cultures keep the order in which rows first yield them. Empty values are skipped, and
        /// duplicates are dropped by a linear Contains check.
        /// </summary>
        private static List<string> GetCulturesForObject(IConnection connection, string objectType, string objectName)
        {
            var cultures = new List<string>();
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(TranslationsTable);
                query.AddField(MetaDataTranslationTable.CultureField);
                query.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == (DataValue)objectType);
                // A null objectName adds no name filter, so cultures are gathered across every
                // object of the type.
                if (objectName != null)
                {
                    query.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectNameField] == (DataValue)objectName);
                }
                foreach (Record r in query)
                {
                    string culture = r.tf[MetaDataTranslationTable.CultureField].GetString();
                    if (!string.IsNullOrEmpty(culture) && !cultures.Contains(culture))
                    {
                        cultures.Add(culture);
                    }
                }
            }
            return cultures;
        }

        /// <summary>
        /// The HashSet drops repeated property names. Here objectName is always part of the filter,
        /// even when it is null.
        /// </summary>
        private static HashSet<string> GetTranslationKeys(IConnection connection, string objectType, string objectName, string culture)
        {
            var keys = new HashSet<string>();
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(TranslationsTable);
                query.AddField(MetaDataTranslationTable.PropertyNameField);
                // All three conditions must hold, so only rows for this exact object and culture
                // are read.
                query.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == (DataValue)objectType
                    && r.tf[MetaDataTranslationTable.ObjectNameField] == (DataValue)objectName
                    && r.tf[MetaDataTranslationTable.CultureField] == (DataValue)culture);
                foreach (Record r in query)
                {
                    keys.Add(r.tf[MetaDataTranslationTable.PropertyNameField].GetString());
                }
            }
            return keys;
        }
    }
}
