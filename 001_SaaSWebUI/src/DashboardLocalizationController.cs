/*
 * Seeds and maintains per-language translation rows for dashboards, dashboard parts and other
 * metadata objects, and picks the text to display from localized fields. The Initialize methods
 * read definition tables and write each record's native Name and Description through
 * LocalizationController.InsertOrUpdate with no translation value. For command lists and panels
 * they also write texts pulled from the JSON config. The Set and Update methods take
 * FieldTranslation lists, where the native-culture entry supplies the native value stored beside
 * every culture's translation. The Query variants build InsertUpdate or Delete statements instead
 * of running them, inside DdlController tracking when asked, and DoLocalize and DoAdminLocalize
 * enable localization only when the application has supported language packs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.Account;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Forms;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Workspace;

namespace SaaS.WebUI
{
    public static partial class DashboardLocalizationController
    {
        /// <summary>
        /// Writes a Name and a Description entry for every dashboard definition row into the given
        /// language pack, keyed by the row's Id. The null argument leaves the translation itself
        /// unset, so only the native value is recorded.
        /// </summary>
        public static void InitializeAllDashboards(IConnection connection, string languagePackId)
        {
            Query select = new Query();
            select.Connection = connection;

            select.AddTable("Bradalin_def_dashboards");
            select.AddField("Id");
            select.AddField("Name");
            select.AddField("GroupName");
            select.AddField("Description");

            foreach (Record r in select)
            {
                string checkId = r.tf["Id"].GetString();

                LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_dashboards", checkId, "Name", r.tf["Name"].GetString(), null, connection);
                LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_dashboards", checkId, "Description", r.tf["Description"].GetString(), null, connection);
            }
        }

        /// <summary>
        /// Works like InitializeAllDashboards but for dashboard parts keyed by RecId. It is limited
        /// to the same four localizable part types that DoDashboardPartListLocalize accepts.
        /// </summary>
        public static void InitializeAllDashboardParts(IConnection connection, string languagePackId)
        {
            Query select = new Query();
            select.Connection = connection;

            select.AddTable("Bradalin_def_DashboardPart");
            select.AddField("RecId");
            select.AddField("Name");
            select.AddField("Type");
            select.AddField("Description");
            select.AddField("Config");

            foreach (Record r in select)
            {
                string checkId = r.tf["RecId"].GetString();
                string type = r.tf["Type"].GetString();
                // A part of any other type gets no entries at all; the continue skips it before
                // even Name is written.
                if (type != DashboardPartType.dashboardobjectgrid.ToString() &&
                	type != DashboardPartType.dashboardmspgridpart.ToString() &&
                	type != DashboardPartType.dashboardcommandlist.ToString() &&
                	type != "dashboardpanel")
                {
                    continue;
                }


                LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_DashboardPart", checkId, "Name", r.tf["Name"].GetString(), null, connection);
                LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_DashboardPart", checkId, "Description", r.tf["Description"].GetString(), null, connection);

				// Only command lists and panels carry config texts that are localized here: the
				// text under 'tools' and the text under 'CommandsBottom'.
				if (type == DashboardPartType.dashboardcommandlist.ToString() ||
					type == "dashboardpanel")
				{
					string json = r.tf["Config"].GetString();
					Dictionary<string, object> cfg = null;
                    // Config that fails to parse is treated like an empty config: cfg stays null
                    // and the two extra entries are skipped, while Name and Description above are
                    // already written.
                    try
                    {
                        cfg = JsonObject.JsonToDictionary(json);
                    }
                    catch (Exception)
                    {
                    }

                    if (cfg != null && cfg.Count > 0)
                    {
                        // With an empty actual base, only a 'text' key whose parent key is 'tools'
                        // can match, so a top-level 'text' is ignored. When nothing matches,
                        // GetPropertyValue returns an empty string, and that empty value is still
                        // written.
                        LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_DashboardPart", checkId, "ButtonText", GetPropertyValue(cfg, "", "tools", "text"), null, connection);
                        LocalizationController.InsertOrUpdate(languagePackId, "Bradalin_def_DashboardPart", checkId, "LinkText", GetPropertyValue(cfg, "", "CommandsBottom", "text"), null, connection);
                    }
                }

            }
        }

        /// <summary>
        /// Forwards to the four-argument overload, passing an empty string and null for the extra
        /// arguments.
        /// </summary>
        public static Dictionary<string, List<FieldTranslation>> GetTranslationsByType(string objectType, ISessionContext context)
        {
            return GetTranslationsByType(objectType, string.Empty, context, null);
        }
        /// <summary>
        /// Groups consecutive records by PropertyName into FieldTranslation objects, adding one
        /// Translation per record. Records must arrive sorted by PropertyName, since a name that
        /// reappears later starts a second group. The group being built when the records run out
        /// stays in f and is not appended here. Example: rows Name/en, Name/de, Description/en
        /// append Name with two translations when the third row arrives, and leave Description in
        /// f.
        /// </summary>
        private static void GetFieldTranslation(Record r, ref string previousPropertyName, List<FieldTranslation> objectTranslation, ref FieldTranslation f)
        {
            string propertyName = r.tf["PropertyName"].FetchString();
            if (previousPropertyName != propertyName)
            {
                // An empty previous name marks the first record, where there is no finished group
                // to append yet.
                if (previousPropertyName != "")
                {
                    objectTranslation.Add(f);
                }
                f = new FieldTranslation { FieldName = propertyName };
                previousPropertyName = propertyName;
            }
            if (f != null)
            {
                f.Translations.Add(new Translation
                {
                    Culture = r.tf["Culture"].FetchString(),
                    Value = r.tf["Translation"].FetchString()
                });
            }
        }

        /// <summary>
        /// Writes every culture's translation for each field of one object on a connection it opens
        /// itself. A field is skipped when it has no translations or its native-culture entry is
        /// missing or has a null value, because each stored row pairs the native value with the
        /// translation.
        /// </summary>
        public static void SetObjectTranslation(string objectType, string objectName, List<FieldTranslation> fields, ISessionContext context)
        {
            using (DataLayer.IConnection connection = new DataLayer.Connection(context))
            {
                foreach (FieldTranslation f in fields)
                {
                    if (f != null && f.Translations != null && f.Translations.Count > 0)
                    {
                        Translation nativeTranslation = f.Translations.Find(e => e.Culture == context.NativeLanguageId());
                        if (nativeTranslation == null || nativeTranslation.Value == null)
                        {
                            continue;
                        }
                        string nativeValue = nativeTranslation.Value.ToString();
                        foreach (Translation t in f.Translations)
                        {
                            // A null value is passed on as null, so that culture gets a row
                            // holding the native value but no translation.
                            string translation = t.Value != null ? t.Value.ToString() : null;
                            LocalizationController.InsertOrUpdate(t.Culture, objectType, objectName, f.FieldName, nativeValue, translation, connection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same insert/update statements as SetObjectTranslation without running them,
        /// and drops any null result of InsertOrUpdateQuery. When inMemoryValidator is set, the
        /// work runs between DdlController.BeginTracking and EndTracking with the given schema
        /// state.
        /// </summary>
        public static List<InsertUpdate> getObjectTranslationQuery(string objectType, string objectName, List<FieldTranslation> fields, ISessionContext context, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            List<InsertUpdate> ret = new List<InsertUpdate>();
            using (DataLayer.IConnection connection = new DataLayer.Connection(context))
            {
                bool success = false;
                if (inMemoryValidator)
                {
                    DdlController.BeginTracking(connection, validatorSqlSchemaState);
                }
                try
                {
                    foreach (FieldTranslation f in fields)
                    {
                        if (f != null && f.Translations != null && f.Translations.Any())
                        {
                            Translation trans = f.Translations.Find(e => e.Culture == context.NativeLanguageId());
                            if (trans != null && trans.Value != null)
                            {
                                string nativeValue = trans.Value.ToString();

                                foreach (Translation t in f.Translations)
                                {
                                    string translation = t.Value != null ? t.Value.ToString() : null;
                                    InsertUpdate upd = LocalizationController.InsertOrUpdateQuery(t.Culture, objectType, objectName, f.FieldName, nativeValue, translation, connection);
                                    if (upd != null)
                                    {
                                        ret.Add(upd);
                                    }
                                }
                            }
                        }
                    }
                    // Set only after every field is processed, so an exception reaches EndTracking
                    // with success false.
                    success = true;
                }
				catch
                {
                    throw;
                }
                finally
                {
                    // Placed in finally so tracking is ended even when building a statement
                    // throws.
                    if (inMemoryValidator)
                    {
                        DdlController.EndTracking(connection, success);
                    }
                }
             }
            return ret;
        }

        /// <summary>
        /// Seeds a row for every language from GetLanguagesList and every localizable field of the
        /// object, with no translation value. The culture is taken from index 2 of each language
        /// entry. Each field entry gives the property name at index 0 and the native value at index
        /// 1.
        /// </summary>
        public static void InitializeObjectTranslation(ISessionContext context, IConnection connection, LocalizableFields objLocalization)
        {
            var langs = LocalizationController.GetLanguagesList(context);
            foreach (var l in langs)
            {
                foreach (var f in objLocalization.Fields)
                {
                    LocalizationController.InsertOrUpdate(l[2], objLocalization.ObjectType, objLocalization.Id, f[0], f[1], null, connection);
                }
            }
        }

        /// <summary>
        /// Uses the same per-field logic as SetObjectTranslation, but on the caller's connection
        /// and with the object id passed separately. Each FieldTranslation and its Translations
        /// list must be non-null here, since neither is checked.
        /// </summary>
        public static void UpdateObjectTranslation(ISessionContext context, IConnection connection, string ObjectType, List<FieldTranslation> fieldTranslations, string id)
        {
            foreach (FieldTranslation f in fieldTranslations)
            {
                Translation nativeTranslation = f.Translations.Find(s => s.Culture == context.NativeLanguageId());
                if (nativeTranslation != null && nativeTranslation.Value != null)
                {
                    string nativeValue = nativeTranslation.Value.ToString();
                    foreach (Translation t in f.Translations)
                    {
                        string translation = null;
                        if (t.Value != null)
                        {
                            translation = t.Value.ToString();
                        }
                        LocalizationController.InsertOrUpdate(t.Culture, ObjectType, id, f.FieldName, nativeValue, translation, connection);
                    }
                }

            }
        }

        /// <summary>
        /// True only when language packs exist and the session language differs from the native
        /// one; with the session in the native language it returns false.
        /// </summary>
        public static bool DoLocalize(ISessionContext context)
        {
    		return DoAdminLocalize(context) && context.LanguageId() != context.NativeLanguageId();
    	}

        /// <summary>
        /// Opens its own connection for the language-pack lookup; the overload below reuses the
        /// caller's connection.
        /// </summary>
        public static bool DoAdminLocalize(ISessionContext context)
        {
            using (DataLayer.IConnection connection = new DataLayer.Connection(context))
            {
                return LocalizationController.GetSupportedLanguagePacks(connection, context.ApplicationID()).Any();
            }
        }
        public static bool DoAdminLocalize(ISessionContext context, IConnection connection)
        {
            return LocalizationController.GetSupportedLanguagePacks(connection, context.ApplicationID()).Any();
        }

        /// <summary>
        /// Requires both supported language packs and one of the four localizable part types, the
        /// same set that InitializeAllDashboardParts writes.
        /// </summary>
        public static bool DoDashboardPartListLocalize(ISessionContext context, string type)
        {
            bool doAdminLocalize = DoAdminLocalize(context);
            if (doAdminLocalize)
            {
                doAdminLocalize = type == DashboardPartType.dashboardobjectgrid.ToString() ||
                     type == DashboardPartType.dashboardmspgridpart.ToString() ||
                     type == DashboardPartType.dashboardcommandlist.ToString() ||
                     type == "dashboardpanel";
            }
            return doAdminLocalize;
        }

        /// <summary>
        /// Removes the object's translation rows through MetaDataTranslationTable.Delete, but only
        /// when the application has language packs.
        /// </summary>
        public static void DeleteObjectTranslation(ISessionContext context, IConnection connection, string ObjectType, string Id)
        {
            if (DoAdminLocalize(context))
            {
                MetaDataTranslationTable.Delete(null, ObjectType, Id, null, connection);
            }
        }

        /// <summary>
        /// Returns the delete statement instead of running it. It returns null when the application
        /// has no language packs, so callers must handle a null result. One connection serves both
        /// the language-pack check and the optional DdlController tracking, which works as in
        /// getObjectTranslationQuery.
        /// </summary>
        public static Delete DeleteObjectTranslationQuery(ISessionContext context, string ObjectType, string Id, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            using (DataLayer.IConnection connection = new DataLayer.Connection(context))
            {
                Delete dlt = null;
                bool success = false;
                if (inMemoryValidator)
                {
                    DdlController.BeginTracking(connection, validatorSqlSchemaState);
                }
                try
                {
                    if (DoAdminLocalize(context, connection))
                    {
                        dlt = MetaDataTranslationTable.DeleteQuery(ObjectType, Id, null);
                        dlt.SkipMemoryValidatorWarnings = true;
                    }
                    success = true;
                }
                    catch
                {
                    throw;
                }
                finally
                {
                    if (inMemoryValidator)
                    {
                       DdlController.EndTracking(connection, success);
                    }
                }

                return dlt;

            }
        }

        /// <summary>
        /// Calls NativeLanguageUpdate once per field, passing the property name from index 0 and
        /// the native value from index 1.
        /// </summary>
        public static void UpdateObjectNativeLanguage(ISessionContext context, IConnection connection, LocalizableFields objLocalization)
        {
            foreach (var f in objLocalization.Fields)
            {
                MetaDataTranslationTable.NativeLanguageUpdate(objLocalization.ObjectType,
                    objLocalization.Id, f[0], f[1], connection);
            }
        }
        /// <summary>
        /// Use this method to looking for the translation of the page controller.
        /// </summary>
        /// <param name="fields">Contains the localized fields of a record that will take the translation.</param>
        /// <param name="property">Stores the field that will get the translation from the fields.</param>
        /// <param name="Id">Stores the record id of the comment.</param>
        /// <param name="defaultValue">the default value for the control if its value is null or empty.</param> 
        /// <returns></returns>
        public static string GetLocaleString(List<LocalizedField> fields, string property, string Id, string defaultValue)
        {
            string fieldValue = "";
            // returns the defaultValue if the id is empty.
            if (string.IsNullOrEmpty(Id))
            {
                return defaultValue;
            }
            // getting comment from localized fields.
            LocalizedField fieldToTranslate = fields.Find(s => s.PropertyName == property && s.ObjectName == Id.Trim());
            // Precedence is a non-empty foreign value, then a non-empty native value, then
            // defaultValue. Example: ForeignValue empty and NativeValue 'Save' gives 'Save'; both
            // empty gives defaultValue.
            if (fieldToTranslate == null)
            {
                fieldValue = defaultValue;
            }
            else if (string.IsNullOrEmpty(fieldToTranslate.ForeignValue))
            {
                if (string.IsNullOrEmpty(fieldToTranslate.NativeValue))
                {
                    // if translation is empty returns the default value.
                    fieldValue = defaultValue;
                }
                else
                {
                    fieldValue = fieldToTranslate.NativeValue;
                }
            }
            else
            {
                fieldValue = fieldToTranslate.ForeignValue;
            }
            return fieldValue;
       }


        /// <summary>
        /// Depth-first search of parsed JSON for the first key named property whose direct parent
        /// key equals RequiredBaseProperty. ActualBaseProperty carries the parent key down the
        /// recursion. A nested dictionary gets its own key as parent, and a dictionary inside a
        /// list gets the list's key. Example: {tools:[{text:'Go'}]} searched for tools/text walks
        /// the list under 'tools', searches its first dictionary with parent 'tools', and returns
        /// 'Go'. Returns an empty string when nothing matches.
        /// </summary>
        private static string GetPropertyValue(Dictionary<string, object> collection, string ActualBaseProperty, string RequiredBaseProperty, string property)
        {
            string value = string.Empty;
            // Both loops stop as soon as value becomes non-empty, so the first match in key order
            // wins.
            for (int i = 0; i < collection.Count && value == string.Empty; i++)
            {
                string key = collection.Keys.ElementAt(i);
                object objValue = collection[key];
                if (objValue is Dictionary<string, object> && value == string.Empty)
                {
                    value = GetPropertyValue((Dictionary<string, object>)objValue, key, RequiredBaseProperty, property);
                }
                else if (objValue is List<object>)
                {
                  List<object> lst = objValue as List<object>;
                    for (int j = 0; j < lst.Count && value == string.Empty; j++)
                    {
                      if (lst[j] is Dictionary<string, object> && value == string.Empty)
                      {
                        value = GetPropertyValue((Dictionary<string, object>)lst[j], key, RequiredBaseProperty, property);
                        if (value != string.Empty)
                          break;
                      }
                    }
                }
                else if (key == property && ActualBaseProperty == RequiredBaseProperty)
                {
                    value = objValue.ToString();
                    return value;
                }
            }
            return value;
        }
      
        /// <summary>
        /// Encode html translations list.
        /// </summary>
        /// <param name="translationList"></param>
        public static void EncodeTranslations(List<FieldTranslation> translationList)
        {
            // A null list is ignored. For each translation the culture and any string value are
            // HTML-encoded in place, and values that are not strings are left as they are.
            if (translationList != null)
            {
                foreach (var obj in translationList)
                {
                    if (obj.Translations != null)
                    {
                        foreach (var objChild in obj.Translations)
                        {
                            objChild.Culture = DataLayer.Html.HtmlHelper.EncodeHtmlIfAny(objChild.Culture);
                            string valueInString = objChild.Value as string;

                            if (valueInString != null)
                            {
                                objChild.Value = DataLayer.Html.HtmlHelper.EncodeHtmlIfAny(valueInString);
                            }
                        }
                    }
                }
            }
        }
    }
}
