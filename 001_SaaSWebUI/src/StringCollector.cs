using static DataLayer.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.Localization;
using ServiceManager.MetaDataDefinition.Database;

namespace SaaS.WebUI
{
    /// <summary>
    /// Collect and process strings
    /// </summary>
    public static partial class StringCollector
    {
        private static readonly Dictionary<DbLocation, string> ObjectTypeMap = new Dictionary<DbLocation, string>
        {
            {DbLocation.ValidationList, "Frs_def_validation_lists"},
            {DbLocation.GridMetaData, "Frs_def_grids"},
            {DbLocation.RoleWindowMetaData, "Frs_def_role_desktops"},
            {DbLocation.FormMetaData, "Frs_def_forms"},
            {DbLocation.LayoutMetaData, "Frs_def_businessobjectlayouts"},
            {DbLocation.QuickAction, "Frs_def_quick_actions"},
            {DbLocation.QuickActionMetaData, "Frs_def_quick_actions"},
            {DbLocation.SearchDefinition, "Frs_def_searches"},
            {DbLocation.TableMetaData, "Frs_def_tables"},
            {DbLocation.Dashboard, "Frs_def_dashboards"},
            {DbLocation.DashboardPart, "Frs_def_DashboardPart"},
            {DbLocation.BrandingOptions, "Frs_def_branding"},
            {DbLocation.RoleDisplayName, "Frs_def_role_desktops"},
            {DbLocation.ObjectMatching, "Frs_def_object_matching"},
            {DbLocation.FilterMetaData, "Frs_def_businessobjectfilters"}
        };

        /// <summary>
        /// Collects all original strings for strings grid data.
        /// </summary>
        public static List<StringsGridRow> GetAllStringsGridData(string toLanguage, ISessionContext context, bool delta)
        {
            //1. Get the translations that exists for this language
            var original = GetAllStringsData(toLanguage, context);
            var joinedData = new Dictionary<string, StringsGridRow>();

            //2) Collect localizable strings
            LocalizationStringList localizationList = new LocalizationStringList();
            var collector = new MetadataStringCollector(context, localizationList, MetaDataEntities.All);
            collector.CollectStrings();
            foreach (var o in localizationList)
            {
                if (o.Key.ToLowerInvariant().EndsWith("_valid") || o.Key.ToLowerInvariant().EndsWith("_recid") || o.Key.ToLowerInvariant().EndsWith("_id"))
                    continue;
                CreateOriginalString(o.Key, o.Value, toLanguage, joinedData, original, delta, context);
            }

            //3) Return union
            return joinedData.Values.ToList();
        }

        /// <summary>
        /// Collects all original strings for translations strings grid data.
        /// </summary>
        public static List<StringsGridRow> GetTranslationStringsGridData(string toLanguage, string user, string loginID, string datetype, string fdate, string tdate, ISessionContext context, bool delta)
        {
            //1. Get the translations that exists for this language
            var original = GetTranslationStringsData(toLanguage, user, loginID, datetype, fdate, tdate, context);
            var joinedData = new Dictionary<string, StringsGridRow>();

            //2) Collect localizable strings
            LocalizationStringList localizationList = new LocalizationStringList();

            var collector = new MetadataStringCollector(context, localizationList, MetaDataEntities.All);
            collector.CollectStrings();
            foreach (var o in localizationList)
            {
                if (o.Key.ToLowerInvariant().EndsWith("_valid") || o.Key.ToLowerInvariant().EndsWith("_recid") || o.Key.ToLowerInvariant().EndsWith("_id"))
                    continue;
                CreateOriginalTranslationString(o.Key, o.Value, toLanguage, joinedData, original, delta, context);
            }

            //3) Return union
            return joinedData.Values.ToList();
        }

        /// <summary>
        /// Creates the original translation string.
        /// </summary>
        /// <param name="original">The original.</param>
        /// <param name="value">The value.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="data">The data.</param>
        /// <param name="rows">The rows.</param>
        /// <param name="delta">if set to <c>true</c> [delta].</param>
        /// <param name="context">The context.</param>
        private static void CreateOriginalTranslationString(string original,
            List<DbLocationDef> value,
            string culture,
            Dictionary<string, StringsGridRow> data,
            Dictionary<string, StringsGridRow> rows,
            bool delta,
            ISessionContext context)
        {
            foreach (var loc in value)
            {
                switch (loc.DbLocation)
                {
                    case DbLocation.FormMetaData:
                    case DbLocation.GridMetaData:
                    case DbLocation.TableMetaData:
                    case DbLocation.LayoutMetaData:
                    case DbLocation.RoleWindowMetaData:
                    case DbLocation.QuickAction:
                    case DbLocation.SearchDefinition:
                    case DbLocation.BrandingOptions:
                    case DbLocation.RoleDisplayName:
                    case DbLocation.Dashboard:
                    case DbLocation.QuickActionMetaData:
                    case DbLocation.ObjectMatching:
                    case DbLocation.FilterMetaData:
                        CreateMetaDataTranslationString(original, loc, culture, data, rows, delta, context);
                        break;

                    // Not supported metadata locations
                    case DbLocation.Table:
                    case DbLocation.SystemTable:
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the meta data translation string.
        /// </summary>
        /// <param name="original">The original.</param>
        /// <param name="loc">The location.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="data">The data.</param>
        /// <param name="rows">The rows.</param>
        /// <param name="delta">if set to <c>true</c> [delta].</param>
        /// <param name="context">The context.</param>
        private static void CreateMetaDataTranslationString(string original,
            DbLocationDef loc,
            string culture,
            Dictionary<string, StringsGridRow> data,
            IReadOnlyDictionary<string, StringsGridRow> rows,
            bool delta,
            ISessionContext context)
        {
            string objectType = GetObjectType(loc);
            string propertyName = loc.PropertyName;
            string objectName = loc.ObjectRef;
            string key = culture + objectType + objectName + propertyName;
            key = key.ToLowerInvariant();
            var trans = "";

            StringsGridRow row;
            if (rows.TryGetValue(key, out row))
            {
                if (row != null && string.IsNullOrEmpty(row.to))
                {
                    CreateTranslationString(key, data, objectName, objectType, propertyName, original, trans, context);
                }
            }
        }

        /// <summary>
        /// Creates the translation string.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="data">The data.</param>
        /// <param name="objectName">Name of the object.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="original">The original.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="context">The context.</param>
        private static void CreateTranslationString(string key,
            Dictionary<string, StringsGridRow> data,
            string objectName,
            string objectType,
            string propertyName,
            string original,
            string trans,
            ISessionContext context)
        {
            if (!data.ContainsKey(key))
            {
                var row = new StringsGridRow
                {
                    id = ODB.NewGuid(context.ApplicationID()),
                    targetName = objectName,
                    objectType = objectType,
                    propertyName = propertyName,
                    propertyDisplayName = propertyName,
                    from = original,
                    to = trans,
                    english = original
                };
                data.Add(key, row);
            }
        }

        /// <summary>
        /// Create original strings.
        /// </summary>
        /// <param name="original">Original string</param>
        /// <param name="value">List of database locations</param>
        /// <param name="culture">language</param>
        /// <param name="data">existing strings</param>
        /// <param name="rows">metadata</param>
        /// <param name="delta">delta mode</param>
        /// <param name="context">context</param>
        private static void CreateOriginalString(string original,
            List<DbLocationDef> value,
            string culture,
            Dictionary<string, StringsGridRow> data,
            Dictionary<string, StringsGridRow> rows,
            bool delta,
            ISessionContext context)
        {
            foreach (var loc in value)
            {
                switch (loc.DbLocation)
                {
                    case DbLocation.FormMetaData:
                    case DbLocation.GridMetaData:
                    case DbLocation.TableMetaData:
                    case DbLocation.LayoutMetaData:
                    case DbLocation.RoleWindowMetaData:
                    case DbLocation.QuickAction:
                    case DbLocation.SearchDefinition:
                    case DbLocation.BrandingOptions:
                    case DbLocation.RoleDisplayName:
                    case DbLocation.Dashboard:
                    case DbLocation.QuickActionMetaData:
                    case DbLocation.ObjectMatching:
                    case DbLocation.FilterMetaData:
                        CreateMetaDataString(original, loc, culture, data, rows, delta, context);
                        break;

                    // Not supported metadata locations
                    case DbLocation.Table:
                    case DbLocation.SystemTable:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the object type name based on database location
        /// </summary>
        /// <param name="location">Database location</param>
        /// <returns>Object type name</returns>
        public static string GetObjectType(DbLocation location)
        {
            return ObjectTypeMap.ContainsKey(location) ? ObjectTypeMap[location] : System.Enum.GetName(typeof(DbLocation), location);
        }

        /// <summary>
        /// Gets the type of the object.
        /// </summary>
        /// <param name="location">DbLocationDef</param>
        private static string GetObjectType(DbLocationDef location)
        {
            return GetObjectType(location.DbLocation);
        }

        /// <summary>
        /// Create meta data string
        /// </summary>
        /// <param name="original">Original string</param>
        /// <param name="loc">Database location</param>
        /// <param name="culture">language</param>
        /// <param name="data">existing strings</param>
        /// <param name="rows">meta data</param>
        /// <param name="delta">delta mode</param>
        /// <param name="context">session context</param>
        private static void CreateMetaDataString(string original,
            DbLocationDef loc,
            string culture,
            Dictionary<string, StringsGridRow> data,
            IReadOnlyDictionary<string, StringsGridRow> rows,
            bool delta,
            ISessionContext context)
        {
            string objectType = GetObjectType(loc);
            string propertyName = loc.PropertyName;
            string objectName = loc.ObjectRef;
            string key = culture + objectType + objectName + propertyName;
            key = key.ToLowerInvariant();
            var trans = "";

            StringsGridRow row;
            if (rows.TryGetValue(key, out row))
            {
                if (!string.IsNullOrEmpty(row.to))
                    trans = row.to;
            }

            if (delta)
            {
                //Only create strings that don't already exist with a translated value
                if (row == null || string.IsNullOrEmpty(trans))
                    CreateString(key, data, objectName, objectType, propertyName, original, trans, context);
            }
            else
            {
                //Create all strings
                CreateString(key, data, objectName, objectType, propertyName, original, trans, context);
            }
        }

        /// <summary>
        /// Create a string and appends it to the data set
        /// </summary>
        /// <param name="key">The key used for the dictionary</param>
        /// <param name="data">The dictionary object</param>
        /// <param name="objectName">Name of the object</param>
        /// <param name="objectType">Type of the object</param>
        /// <param name="propertyName">property name</param>
        /// <param name="original">The original, pre-translation string</param>
        /// <param name="trans">The string that is the translation of the original</param>
        /// <param name="context">session context</param>
        private static void CreateString(string key,
            Dictionary<string, StringsGridRow> data,
            string objectName,
            string objectType,
            string propertyName,
            string original,
            string trans,
            ISessionContext context)
        {
            if (!data.ContainsKey(key))
            {
                var row = new StringsGridRow
                {
                    id = ODB.NewGuid(context.ApplicationID()),
                    targetName = objectName,
                    objectType = objectType,
                    propertyName = propertyName,
                    propertyDisplayName = propertyName,
                    from = original,
                    to = trans,
                    english = original
                };
                data.Add(key, row);
            }
        }

        /// <summary>
        /// Read all string grid row for translations.
        /// </summary>
        private static void ReadAllStringsGridRow(IDictionary<string, StringsGridRow> data, Record r, string from, string to, string createdBy, string createdDateTime, string modifiedBy, string lastModifiedDateTime, ISessionContext context)
        {
            string objectType = r.tf["t1.ObjectType"].FetchString();
            string propertyName = r.tf["t1.PropertyName"].FetchString();
            string objectName = r.tf["t1.ObjectName"].FetchString();
            string key = r.tf["t1.Culture"].FetchString() + objectType + objectName + propertyName;
            key = key.ToLowerInvariant();
            if (!data.ContainsKey(key))
            {
                var row = new StringsGridRow
                {
                    id = ODB.NewGuid(context.ApplicationID()),
                    targetName = objectName,
                    objectType = objectType,
                    propertyName = propertyName,
                    propertyDisplayName = propertyName,
                    from = r.tf[@from].GetString().Trim(),
                    to = r.tf[to].GetString().Trim(),
                    english = r.tf["t1.InEnglish"].GetString().Trim(),
                    createdBy = (string)r.tf[createdBy],
                    createdDateTime = (DateTime)r.tf[createdDateTime],
                    modifiedBy = (string)r.tf[modifiedBy],
                    modifiedDateTime = (DateTime)r.tf[lastModifiedDateTime]
                };
                data.Add(key, row);
            }
        }
    }
}
