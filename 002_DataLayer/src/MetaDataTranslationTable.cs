/*
 * Stores the localizable text of metadata objects in the Bradalin_def_translations table, with one
 * row per culture, object type, object name and property path, holding the English original and an
 * optional translation. GetObjectTypeAndName turns an object into its table name and id.
 * MetaDataLocalization.CollectLocalizableValues supplies the object's property paths and English
 * values. The init and update methods compare those with stored rows to add missing rows per
 * supported language pack or to refresh changed English text. The other public methods build or
 * run reads, inserts, updates and deletes by any mix of key columns, where a null argument mostly
 * drops its condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.SqlTypes;
using System.Reflection;
using Microsoft.Data.SqlClient;
using MetaDataDefinition;
using MetaDataDefinition.Fields;
using static DataLayer.QuerySyntax;
using JALVEDORExtension;
using MetaDataDefinition.Revisions.R1;
using DataLayer.Localization;
using MetaDataDefinition.Attributes;

namespace DataLayer
{
    /// <summary>
    /// Holds no state of its own beyond column-name constants, and all of its data access goes
    /// through the Query, Insert, Update and Delete builders.
    /// </summary>
    public static class MetaDataTranslationTable
    {
        #region Public constants

        /// <summary>
        /// Column names of Bradalin_def_translations. Culture, ObjectType, ObjectName and
        /// PropertyName together identify a row, as CheckTranslationAlreadyExists shows. InEnglish
        /// holds the source text, and Translation holds the culture's text, which is null or unset
        /// until translated.
        /// </summary>
        public const string CultureField = "Culture";
        public const string ObjectTypeField = "ObjectType";
        public const string ObjectNameField = "ObjectName";
        public const string PropertyNameField = "PropertyName";
        public const string InEnglishField = "InEnglish";
        public const string TranslationField = "Translation";
        /// <summary>
        /// Audit columns. Inserts set all four from one user and one timestamp, and most updates
        /// touch only ModifiedBy and LastModifiedDateTime.
        /// </summary>
        public const string CreatedByField = "CreatedBy";
        public const string CreatedDateTimeField = "CreatedDateTime";
        public const string ModifiedByField = "ModifiedBy";
        public const string LastModifiedDateTimeField = "LastModifiedDateTime";

        #endregion Public constants

        #region Script-supporting methods

        /// <summary>
        /// Delete Tranlslations from Bradalin_def_translations table.
        /// First takes all supported language packages as culture.
        /// For each culture deletes transaltion item from Bradalin_def_translations.
        /// </summary>
        /// <param name="tableName">Bradalin_get_systableinfo.Name value</param>
        /// <param name="objectName">Name property of given object</param>
        /// <param name="context">Session context</param>
        public static void DeleteObjectTranslationForSupportedLanguagePackages(string tableName, string objectName,
            ISessionContext context, IConnection connection)
        {
            // get all supported language packages
            // for each supported lang pack, delete the records of the object
            foreach (string culture in LocalizationUtils.GetSupportedLanguagePacks(context, connection))
            {
                // A null property name drops that condition, so every property row of the object
                // in that culture is removed. Rows in cultures that are not returned as supported
                // packs are left in place.
                MetaDataTranslationTable.Delete(culture, tableName, objectName, null, connection);
            }
        }

        // Knowing the object type and the id, this action inserts the string
        // values that can be localized into the MetaDataTranslationTable.
        // By using the ObjectName being ObjectType.Id it allows the system to easily
        // join the original and the translated values.
        public static void InitObjectTranslationCulture(string culture, object o, IConnection connection)
        {
            string objectType;
            string objectName;


            // Resolves the table name and id, and throws if the type maps to no table or has no
            // single id field.
            MetaDataTranslationTable.GetObjectTypeAndName(o, out objectType, out objectName);

            // Reads the distinct cultures that already hold any row for this object.
            List<string> objectTranslationCultures = GetObjectTranslationCultures(objectType, objectName, connection);
            // The check is per object, not per property: if even one row exists for the culture,
            // this method adds no rows for properties that are still missing.
            if (objectTranslationCultures.Contains(culture) == true)
            {
                return; // already exists
            }

            // Passing a null filter means every collected localizable value is considered, and
            // each row is still checked for existence before it is inserted.
            MetaDataTranslationTable.InsertObjectTranslationItems(o, objectType, objectName, culture, null, connection);
        }

        /// <summary>
        /// Batch form of the single-object overload. Instead of one culture query per object, it
        /// loads every distinct (ObjectType, ObjectName, Culture) triple of the table once and
        /// tests each object against that set.
        /// </summary>
        public static void InitObjectTranslationCulture(string culture, IEnumerable<object> objects, IConnection connection)
        {
            string objectType;
            string objectName;

            // The tuples come back as type, name, culture, which is the same order checkEntry uses
            // below. Tuple compares by content, so the HashSet lookup matches on values.
            var existingEntries = GetTranslationCultures(connection);

            foreach (var o in objects)
            {
                MetaDataTranslationTable.GetObjectTypeAndName(o, out objectType, out objectName);
                var checkEntry = new Tuple<string, string, string>(objectType, objectName, culture);
                // The set is not refreshed after inserts, so two objects resolving to the same
                // type and name both pass this test. The per-row check inside
                // InsertObjectTranslationItems keeps the second one from adding duplicate rows.
                if (existingEntries.Contains(checkEntry) == false)
                {
                    MetaDataTranslationTable.InsertObjectTranslationItems(o, objectType, objectName, culture, null, connection);
                }
            }

        }

        // Knowing the object type and the id, this action inserts the string
        // values that can be localized into the MetaDataTranslationTable.
        // By using the ObjectName being ObjectType.Id it allows the system to easily
        // join the original and the translated values.
        // Insert missing translations for all l.p. packages.
        public static void InitObjectTranslationForSupportedLanguagePackages(object o, Func<string, bool> filterFunc,
        ISessionContext context, IConnection connection)
        {
            string objectType;
            string objectName;

            MetaDataTranslationTable.GetObjectTypeAndName(o, out objectType, out objectName);

            // get all supported language packages
            // for each supported lang pack, insert missing records
            foreach (string culture in LocalizationUtils.GetSupportedLanguagePacks(context, connection))
            {
                // Only rows not yet present are added for each supported culture. When filterFunc
                // is not null it keeps just the property paths it accepts; for example, a filter
                // accepting only "Description" adds at most that one row per culture.
                MetaDataTranslationTable.InsertObjectTranslationItems(
                    o, objectType, objectName, culture, filterFunc, connection);
            }
        }

        /// <summary>
        /// Insert empty Original and Translation values (this is needed for export)
        /// </summary>
        /// <param name="o">the ruleObject</param>
        /// <param name="objectType">object table</param>
        /// <param name="objectName">either PK field value or concatenation objecttype and ID</param>
        /// <param name="culture">for instance "de-DE", "en-US"</param>
        /// <param name="filterFunc">filter out properies</param>
        private static void InsertObjectTranslationItems(object o, string objectType, string objectName, string culture,
           Func<string, bool> filterFunc, IConnection connection)
        {
            // Each collected entry carries a PropertyPath, its English Value and an optional
            // ObjectNameOverride.
            var info = MetaDataLocalization.CollectLocalizableValues(o);
            if (filterFunc != null)
            {
                // The filter sees only the property path, never the value.
                info = info.Where(kvp => filterFunc(kvp.PropertyPath)).ToList();
            }

            foreach (var p in info)
            {
                // An entry with a non-empty ObjectNameOverride is stored under that name instead
                // of the owner's id, so one object can write rows under several ObjectName values
                // while keeping a single ObjectType.
                string objperson = string.IsNullOrEmpty(p.ObjectNameOverride) ? objectName : p.ObjectNameOverride;
                string property = p.PropertyPath;
                string value = p.Value;
                // One existence query per property means that rerunning the method for the same
                // culture inserts nothing new.
                if (!CheckTranslationAlreadyExists(connection, culture, objectType, objperson, property))
                {
                    // No translation is passed, so Translation is left out of the insert.
                    // InsertQuery throws ArgumentNullException if value is null or if any key part
                    // is null or empty.
                    using (InsertUpdate insert = InsertQuery(culture, objectType, objperson, property, value, null, connection))
                    {
                        insert.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a row with exactly this culture, type, name and property exists.
        /// Unlike GetTranslations, none of the four conditions is optional.
        /// </summary>
        public static bool CheckTranslationAlreadyExists(IConnection connection, string culture, string objectType,
            string objectName, string propertyName)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new Table("Bradalin_def_translations"));
                q.AddWhere(r => r.tf[CultureField] == culture);
                q.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                q.AddWhere(r => r.tf[ObjectNameField] == objectName);
                q.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                q.Connection = connection;
                return q.Any();
            }
        }

        /// <summary>
        /// Checks out all values of metadataTranslationtable for a certain metadata rule object
        /// If old values are modified or new values have been added or deleted, they will be updated respectively
        /// </summary>
        /// <param name="o"></param>
        /// <param name="connection"></param>
        public static void UpdateObjectTranslationItems(object o, ISessionContext context, IConnection connection)
        {
            // Shorthand for the filtered overload with no filter, so all localizable properties of
            // the object are reconciled.
            UpdateObjectTranslationItems(o, null, context, connection);
        }

        /// <summary>
        /// Reconciles stored rows with the object's current English values. New property paths get
        /// a row in every supported culture. Paths whose English text changed get their InEnglish
        /// replaced and Translation cleared in all cultures, and they also gain rows in supported
        /// cultures that lack them. Paths that no longer exist on the object are not deleted here.
        /// </summary>
        public static void UpdateObjectTranslationItems(object o, Func<string, bool> filterFunc,
            ISessionContext context, IConnection connection)
        {
            string objectType;
            string objectName;

            MetaDataTranslationTable.GetObjectTypeAndName(o, out objectType, out objectName);

            // Read supported language packages. If there are no packages, no work to do
            List<string> cultures = LocalizationUtils.GetSupportedLanguagePacks(context, connection);
            // With no supported language packs, nothing is read or written.
            if (cultures.Count == 0)
            {
                return;
            }

            // English text is read across all cultures of the object and keyed case-insensitively
            // by property path, with the first non-null InEnglish per path winning.
            var englishOldText = GetEnglishObjectTextAll(objectType, objectName, connection);           

            // this contains all the new English stuff
            var englishNewText = MetaDataLocalization.CollectLocalizableValues(o);
            if (filterFunc != null)
            {
                // The same path filter used for inserts restricts which properties are compared.
                englishNewText = englishNewText.Where(kvp => filterFunc(kvp.PropertyPath)).ToList();
            }

            // The Where in the loop below is lazy, so this set is consulted as the loop runs, and
            // a path that appears twice in the collected values is written only once.
            HashSet<string> insertedProperties = new HashSet<string>();

            // Check the updated inserted fields and get the list
            List<MetaDataLocalization.LocalizedPropertyInfo> updatedInserted = GetUpdatedInsertedFields(englishOldText, englishNewText);

            // DisplayName of Bradalin_def_role_desktops rows is left out of reconciliation. Every
            // other path of that type, and DisplayName of any other type, still goes through.
            foreach (MetaDataLocalization.LocalizedPropertyInfo p in updatedInserted.Where(p => p.PropertyPath != "DisplayName" || objectType != "Bradalin_def_role_desktops").Where(p => !insertedProperties.Contains(p.PropertyPath)))
            {
                string value;
                // A hit means the path already has stored text. The lookup ignores case because
                // GetEnglishObjectText builds its dictionary with OrdinalIgnoreCase.
                if (englishOldText.TryGetValue(p.PropertyPath, out value))
                {
                    // For each language pack check if a record already exists
                    List<string> cultureList = GetExistingTranslationCultures(connection, objectType, objectName, p.PropertyPath);

                    List<string> missingLanguagePacks = new List<string>();
                    // Missing packs are computed only when at least one culture row exists. For
                    // example, supported [de-DE, fr-FR] and stored [de-DE] give [fr-FR].
                    if (cultureList != null && cultureList.Count > 0)
                    {
                        missingLanguagePacks = cultures.Except(cultureList).ToList();
                    }
                    if (missingLanguagePacks != null && missingLanguagePacks.Count > 0)
                    {
                        // Missing-culture rows get the new English value and a null Translation.
                        InsertObjectTranslationItems(connection, p, objectType, objectName, missingLanguagePacks);
                    }

                    // Finds the stored key while ignoring case, so that its exact spelling can be
                    // compared with the new path below.
                    var property = englishOldText.FirstOrDefault(x => x.Key.ToLower() == p.PropertyPath.ToLower());
                    // Either changed English text or a stored key spelled with different case
                    // triggers the update, which rewrites InEnglish and clears Translation in
                    // every culture of this property.
                    if (value != p.Value || property.Key != p.PropertyPath)
                    {
                        UpdateObjectTranslationItems(connection, p, objectType, objectName);

                        insertedProperties.Add(p.PropertyPath);
                    }
                }
                else //if not exists then insert new records
                {
                    // A path with no stored English text gets a row in every supported culture.
                    InsertObjectTranslationItems(connection, p, objectType, objectName, cultures);
                    insertedProperties.Add(p.PropertyPath);
                }
            }          
        }

        /// <summary>
        /// Returns the entries of newEnglish that are absent from oldEnglish or whose Value
        /// differs, in newEnglish order. For example, old {Caption:"Save"} and new [Caption:"Save
        /// all", Tooltip:"x"] return both entries, while an unchanged Caption would be dropped.
        /// </summary>
        public static List<MetaDataLocalization.LocalizedPropertyInfo> GetUpdatedInsertedFields(Dictionary<string, string> oldEnglish, List<MetaDataLocalization.LocalizedPropertyInfo> newEnglish)
        {
            List<MetaDataLocalization.LocalizedPropertyInfo> changedInfo = new List<MetaDataLocalization.LocalizedPropertyInfo>();
            
            foreach (MetaDataLocalization.LocalizedPropertyInfo p in newEnglish)
            {
                // Keys.Contains goes through the dictionary's own comparer, so with the
                // case-insensitive dictionary from GetEnglishObjectText, a path that differs only
                // in letter case counts as present.
                if (oldEnglish.Keys.Contains(p.PropertyPath))
                {
                    string value;
                    oldEnglish.TryGetValue(p.PropertyPath, out value);                    
                    // String != is ordinal and case-sensitive, so a change of letter case in the
                    // text counts as a change.
                    if (value != p.Value)
                    {
                        changedInfo.Add(p);
                    }
                }
                else
                {
                    changedInfo.Add(p);
                }
            }
            return changedInfo;
        }

        /// <summary>
        /// Passing a null culture list means rows of every culture are read in one query.
        /// </summary>
        public static Dictionary<string, string> GetEnglishObjectTextAll(string objectType, string objectName,
            IConnection connection)
        {
            return GetEnglishObjectText(null as List<string>, objectType, objectName, connection);
        }

        /// <summary>
        /// Inserts one row per culture in existingLanguagePacks for a single property. Each row has
        /// the English value and a null Translation, with creator and modifier both set to the
        /// connection's LoginID.
        /// </summary>
        private static void InsertObjectTranslationItems(IConnection connection, MetaDataLocalization.LocalizedPropertyInfo info,
            string objectType, string objectName, List<string> existingLanguagePacks)
        {
            string languagePack = "";
            string createdBy = connection.LoginID;
            // Passing through SqlDateTime rounds the time to SQL Server datetime precision (1/300
            // s). Value comes back with an unspecified kind, so SpecifyKind marks it Utc.
            DateTime modifiedDate = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            string property = info.PropertyPath;
            string value = info.Value;            

            // With tracking enabled, a new Insert is built and executed for each culture;
            // otherwise one Insert is reused and executed once per culture.
            if (DdlController.IsTrackingEnabled(connection))
            {
                foreach (string langPack in existingLanguagePacks)
                {
                    using (Insert insert = new Insert("Bradalin_def_translations") { Connection = connection })
                    {
                        insert.SetValue(CultureField, langPack);
                        insert.SetValue(ObjectTypeField, objectType);
                        insert.SetValue(ObjectNameField, objectName);
                        insert.SetValue(PropertyNameField, property);
                        insert.SetValue(InEnglishField, value);
                        // The cast selects the SetValue overload that takes an expression, so
                        // Translation is set to null explicitly.
                        insert.SetValue(TranslationField, null as Expression<Func<Record, DataValue>>);
                        insert.SetValue(CreatedByField, createdBy);
                        insert.SetValue(CreatedDateTimeField, modifiedDate);
                        insert.SetValue(ModifiedByField, createdBy);
                        insert.SetValue(LastModifiedDateTimeField, modifiedDate);

                        insert.Execute();
                    }
                }
            }
            else
            {
                using (Insert insert = new Insert("Bradalin_def_translations") { Connection = connection })
                {
                    // Culture is bound to a lambda that captures the variable languagePack rather
                    // than its current empty value, so the assignment in the loop below is what
                    // each Execute is meant to write.
                    insert.SetValue(CultureField, r => languagePack);
                    insert.SetValue(ObjectTypeField, objectType);
                    insert.SetValue(ObjectNameField, objectName);
                    insert.SetValue(PropertyNameField, property);
                    insert.SetValue(InEnglishField, value);
                    insert.SetValue(TranslationField, null as Expression<Func<Record, DataValue>>);
                    insert.SetValue(CreatedByField, createdBy);
                    insert.SetValue(CreatedDateTimeField, modifiedDate);
                    insert.SetValue(ModifiedByField, createdBy);
                    insert.SetValue(LastModifiedDateTimeField, modifiedDate);

                    // An empty existingLanguagePacks list means no insert is executed at all.
                    for (int i = 0; i < existingLanguagePacks.Count; i++)
                    {
                        languagePack = existingLanguagePacks[i];
                        insert.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the English text of one property in every culture of the object and clears each
        /// Translation, so every culture needs a new translation of the new text.
        /// </summary>
        private static void UpdateObjectTranslationItems(IConnection connection, MetaDataLocalization.LocalizedPropertyInfo info,
            string objectType, string objectName)
        {
            string createdBy = connection.LoginID;
            DateTime modifiedDate = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            string property = info.PropertyPath;
            string value = info.Value;

            using (Update update = new Update("Bradalin_def_translations") { Connection = connection })
            {
                update.SkipMemoryValidatorWarnings = true;
                update.SetValue(InEnglishField, value);
                update.SetValue(TranslationField, null as Expression<Func<Record, DataValue>>);
                update.SetValue(ModifiedByField, createdBy);
                update.SetValue(LastModifiedDateTimeField, modifiedDate);

                update.SetValue(PropertyNameField, property);
                // There is no culture condition, so rows of all cultures for this object and
                // property are changed.
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                update.AddWhere(r => r.tf[ObjectNameField] == objectName);
                update.AddWhere(r => r.tf[PropertyNameField] == property);                

                update.Execute();
            }
        }

        /// <summary>
        /// Returns a map from property path to translated text for one culture across all listed
        /// object names. Empty translations are left out, and a path found under several names
        /// keeps the first non-empty value in ObjectName order.
        /// </summary>
        public static Dictionary<string, string> GetObjectTranslationItems(string culture,
            string objectType, string[] objectNames, IConnection connection)
        {
            return GetTranslatedObjectText(culture, objectType, objectNames, connection);
        }

        #endregion Script-supporting methods

        /// <summary>
        /// Resolves an object to its table (ObjectType) and id (ObjectName). IReadOnlyMetaData
        /// objects use the TableName of their MetaDataType attribute and their Id. Other objects
        /// use the first type in their base chain that is registered in
        /// MetaDBMaintain.GetTypeTables, together with the value of that type's single id field.
        /// </summary>
        public static void GetObjectTypeAndName(object o, out string objectType, out string objectName)
        {
            Type tRuleObject = o.GetType();

            if (o is IReadOnlyMetaData)
            {
                // The attribute lookup includes inherited attributes. ObjectName holds one id
                // only, so a type with a SecondIdField is rejected.
                MetaDataTypeAttribute attr = (MetaDataTypeAttribute)tRuleObject.GetCustomAttributes(typeof(MetaDataTypeAttribute), true).FirstOrDefault();
                if (attr == null)
                {
                    throw new Exception(S._S("MetaDataTranslationTable: metadata attribue not found in metadata type {0}", tRuleObject.ToString()));
                }
                if (string.IsNullOrEmpty(attr.SecondIdField) != true)
                {
                    throw new Exception(S._S("MetaDataTranslationTable: unsupported: more than one id attribute found in metadata type {0}", tRuleObject.ToString()));
                }

                objectType = attr.TableName;
                objectName = ((IReadOnlyMetaData)o).Id;

                return;
            }

            // set the object type and find the name of the loginid field
            objectType = null;
            Type t = tRuleObject;

            // Walks up from the runtime type, so a subclass of a registered type resolves to its
            // base type's table. The walk stops at object.
            while (t != typeof(object))
            {
                if (MetaDBMaintain.GetTypeTables().TryGetValue(t, out objectType))
                {
                    break;
                }
                t = t.BaseType;
            }

            if (objectType == null)
            {
                throw new Exception(S._S("MetaDataTranslationTable: no table specified for metadata type {0}", t.ToString()));
            }

            // Id fields are looked up on the type that carried the table mapping, not on the
            // runtime type.
            var idFields = MetaDataDefinition.Attributes.IdAttribute.GetIdField(t);
            if (idFields.Count == 0)
            {
                throw new Exception(S._S("MetaDataTranslationTable: no id attribute found in metadata type {0}", t.ToString()));
            }
            if (idFields.Count > 1)
            {
                throw new Exception(S._S("MetaDataTranslationTable: unsupported: more than one id attribute found in metadata type {0}", t.ToString()));
            }

            // Type.GetField with only a name finds public fields, so an id declared as a property
            // or as a non-public field leads to the exception below.
            FieldInfo fi = t.GetField(idFields[0]);
            if (fi == null)
            {
                throw new Exception(
                    S._S("MetaDataTranslationTable: id field {0} is not found in metadata type {1} (properties are not supported)", idFields[0], t.ToString()));
            }

            // The id value is turned into text with ToString; for example, an int id of 42 gives
            // ObjectName "42".
            objectName = fi.GetValue(o).ToString();
        }

        /// <summary>
        /// Builds a query of PropertyName plus one value column (InEnglish or Translation) for an
        /// object type and any of the given object names, optionally limited to one culture, and
        /// ordered by ObjectName.
        /// </summary>
        private static Query GetObjectTextQuery(string culture, string objectType,
            string[] objectNames, string valueField, IConnection connection)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable("Bradalin_def_translations");
                q.AddField(PropertyNameField);
                q.AddField(valueField);

                // A null culture reads rows of every culture.
                if (culture != null)
                {
                    q.AddWhere(r => r.tf[CultureField] == culture && r.tf[ObjectTypeField] == objectType);
                }
                else
                {
                    q.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                }

                // Generating where clause for namelist
                Expression<Func<Record, bool>> whereClause = null;

                // The name tests are joined with OR; for example, names ["A","B"] give ObjectName
                // == "A" || ObjectName == "B".
                for (int i = 0; i < objectNames.Length; i++)
                {
                    // need to create local copy for capturing the variable (the where closure
                    // executes instantly BUT subsequent operations on linq levels may cause the
                    // closure parameter to be evaluated later -> multiple rows are returned).
                    var objName = objectNames[i];

                    Expression<Func<Record, bool>> tmpWhereClause = r => r.tf[ObjectNameField] == objName;

                    if (i == 0)
                    {
                        whereClause = tmpWhereClause;
                    }
                    else
                    {
                        whereClause = Expression.Lambda<Func<Record, bool>>(Expression.OrElse(whereClause.Body, tmpWhereClause.Body),
                                new[] { Expression.Parameter(typeof(Record), "r") });
                    }
                }
                q.AddWhere(whereClause);

                // The ordering makes the first-wins handling of duplicate paths in the callers
                // follow ObjectName order.
                q.AddOrderBy(r => r.tf[ObjectNameField]);

                return q;
            }
        }

        /// <summary>
        /// Maps English text to its translation for one object type, matching rows by InEnglish
        /// against names rather than by object name or property. Rows with an empty translation are
        /// skipped, and the first row for each English text wins.
        /// </summary>
        public static Dictionary<string, string> getReportTranslations(string culture, string objectType, string[] names,
            IConnection connection)
        {
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable("Bradalin_def_translations");
                q.AddField(InEnglishField);
                q.AddField(TranslationField);

                if (culture != null)
                {
                    q.AddWhere(r => r.tf[CultureField] == culture && r.tf[ObjectTypeField] == objectType);
                }
                else
                {
                    q.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                }

                // Generating where clause for namelist
                Expression<Func<Record, bool>> whereClause = null;

                for (int i = 0; i < names.Length; i++)
                {
                    // need to create local copy for capturing the variable (the where closure
                    // executes instantly BUT subsequent operations on linq levels may cause the
                    // closure parameter to be evaluated later -> multiple rows are returned).
                    var inEnglishName = names[i];

                    Expression<Func<Record, bool>> tmpWhereClause = r => r.tf[InEnglishField] == inEnglishName;

                    if (i == 0)
                    {
                        whereClause = tmpWhereClause;
                    }
                    else
                    {
                        whereClause = Expression.Lambda<Func<Record, bool>>(Expression.OrElse(whereClause.Body, tmpWhereClause.Body), new[] { Expression.Parameter(typeof(Record), "r") });
                    }
                }

                // An empty names array adds no text condition, so every row of the type, and of
                // the culture if one is given, is read.
                if (whereClause != null)
                {
                    q.AddWhere(whereClause);
                }


                var records = q.Cast<Record>();
                // The default comparer is used, so English keys are matched case-sensitively.
                Dictionary<string, string> translations = new Dictionary<string, string>();
                foreach (var record in records)
                {
                    var original = (string)record.tf[InEnglishField];
                    var translation = (string)record.tf[TranslationField];

                    if (string.IsNullOrEmpty(translation) == true || translations.ContainsKey(original) == true)
                    {
                        continue;
                    }

                    translations.Add(original, translation);
                }

                return translations;
            }
        }

        /// <summary>
        /// With a culture list, each culture is queried in turn, and a property keeps the value
        /// from the earliest culture in the list that has one. A null list reads all cultures in a
        /// single query.
        /// </summary>
        private static Dictionary<string, string> GetEnglishObjectText(List<string> cultures, string objectType, string objectName,
            IConnection connection)
        {
            Dictionary<string, string> result;
            if (cultures == null)
            {
                result = GetEnglishObjectText(objectType, objectName, connection);
            }
            else
            {
                result = new Dictionary<string, string>();
                foreach (string culture in cultures)
                {
                    var dict = GetEnglishObjectText(culture, objectType, objectName, connection);

                    foreach (var kv in dict)
                    {
                        if (result.ContainsKey(kv.Key) == false)
                        {
                            result.Add(kv.Key, kv.Value);
                        }
                    }
                }
            }
            return result;
        }

        private static Dictionary<string, string> GetEnglishObjectText(string objectType, string objectName, IConnection connection)
        {
            // Casting null to string selects the single-culture overload instead of the list
            // overload.
            return GetEnglishObjectText(null as string, objectType, objectName, connection);
        }

        private static Dictionary<string, string> GetEnglishObjectText(string culture, string objectType,
            string objectName, IConnection connection)
        {
            Query q = GetObjectTextQuery(culture, objectType, new[] { objectName }, InEnglishField, connection);

            var records = q.Cast<Record>();
            // Keys are case-insensitive. Null English values are skipped, so they neither appear
            // in the result nor block a later non-null value for the same path.
            Dictionary<string, string> fe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                var property = (string)record.tf[PropertyNameField];
                var value = (string)record.tf[InEnglishField];

                if (value == null || fe.ContainsKey(property) == true)
                {
                    continue;
                }

                fe.Add(property, value);
            }

            return fe;
        }

        private static Dictionary<string, string> GetTranslatedObjectText(string culture, string objectType,
            string[] objectNames, IConnection connection)
        {
            Query q = GetObjectTextQuery(culture, objectType, objectNames, TranslationField, connection);

            var records = q.Cast<Record>();
            // Unlike the English lookup, keys here are case-sensitive, and empty strings are
            // skipped as well as null.
            Dictionary<string, string> fc = new Dictionary<string, string>();
            foreach (var record in records)
            {
                var property = (string)record.tf[PropertyNameField];
                var value = (string)record.tf[TranslationField];

                if (String.IsNullOrEmpty(value) == true || fc.ContainsKey(property) == true)
                {
                    continue;
                }

                fc.Add(property, value);
            }

            return fc;
        }

        /// <summary>
        /// Returns the distinct cultures that hold any row for the object.
        /// </summary>
        private static List<string> GetObjectTranslationCultures(string objectType, string objectName,
            IConnection connection)
        {
            using (Query q = new Query())
            {
                q.AddTable("Bradalin_def_translations");
                q.AddField(CultureField);
                q.AddWhere(r => r.tf[ObjectTypeField] == objectType && r.tf[ObjectNameField] == objectName);
                q.Connection = connection;

                q.Distinct = true;
                List<string> languagePacks = q.Select(r => r.tf[CultureField].GetString()).ToList();

                return languagePacks;
            }
        }

        /// <summary>
        /// Loads every distinct type, name and culture combination of the whole table in a single
        /// query, so its size grows with the table.
        /// </summary>
        private static HashSet<Tuple<string, string, string>> GetTranslationCultures(IConnection connection)
        {
            using (Query q = new Query())
            {
                q.AddTable("Bradalin_def_translations");
                q.AddField(CultureField);
                q.AddField(ObjectTypeField);
                q.AddField(ObjectNameField);
                q.Connection = connection;

                q.Distinct = true;
                HashSet<Tuple<string, string, string>> entries = new HashSet<Tuple<string, string, string>>(
                    q.Select(r => new Tuple<string, string, string>(
                        r.tf[ObjectTypeField].FetchString(),
                        r.tf[ObjectNameField].FetchString(),
                        r.tf[CultureField].GetString())));

                return entries;
            }
        }

        /// <summary>
        /// Builds, but does not execute, a query returning the six key and text columns. Each null
        /// argument drops its condition, so passing all nulls selects the whole table.
        /// </summary>
        public static Query GetTranslations(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, IConnection conn)
        {
            using (Query q = new Query())
            {
                q.AddTable(new Table("Bradalin_def_translations"));
                q.AddFields(MetaDataTranslationTable.CultureField, MetaDataTranslationTable.ObjectTypeField,
                    MetaDataTranslationTable.ObjectNameField,
                    MetaDataTranslationTable.PropertyNameField, MetaDataTranslationTable.InEnglishField,
                    MetaDataTranslationTable.TranslationField);
                q.Connection = conn;
                if (culture != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.CultureField] == culture);
                }
                if (objectType != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == objectType);
                }
                if (objectName != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectNameField] == objectName);
                }
                if (propertyName != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.PropertyNameField] == propertyName);
                }
                if (original != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.InEnglishField] == original);
                }
                if (translation != null)
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.TranslationField] == translation);
                }
                return q;
            }
        }

        /// <summary>
        /// Uses the connection's LoginID as both creator and modifier.
        /// </summary>
        public static void Insert(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, IConnection conn)
        {
            Insert(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
        }

        /// <summary>
        /// Executes the insert built by InsertQuery right away, so the argument checks there apply.
        /// </summary>
        public static void Insert(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, string createdBy, IConnection conn)
        {
            using (InsertUpdate insert =
                InsertQuery(culture, objectType, objectName, propertyName, original, translation, createdBy, conn))
            {
                insert.Execute();
            }
        }

        /// <summary>
        /// Four-key lookup with no condition on the English text or the translation.
        /// </summary>
        public static Query GetTranslations(string culture, string objectType, string objectName, string propertyName, IConnection connection)
        {
            return GetTranslations(culture, objectType, objectName, propertyName, null, null, connection);
        }

        /// <summary>
        /// Builds an insert with no translation.
        /// </summary>
        public static InsertUpdate InsertQuery(string culture, string objectType, string objectName, string propertyName,
            string original, IConnection connection)
        {
            return InsertQuery(culture, objectType, objectName, propertyName, original, null, connection);
        }

        public static InsertUpdate InsertQuery(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, IConnection conn)
        {
            return InsertQuery(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
        }

        /// <summary>
        /// Validates the arguments, then builds an unexecuted Insert. The original may be empty but
        /// not null, while culture and the three key parts must be non-empty. Translation is set
        /// only when it is not null.
        /// </summary>
        public static InsertUpdate InsertQuery(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, string createdBy, IConnection conn)
        {
            if (original == null)
            {
                throw new ArgumentNullException("original");
            }
            if (string.IsNullOrEmpty(culture))
            {
                throw new ArgumentNullException("culture");
            }
            if (string.IsNullOrEmpty(objectType))
            {
                throw new ArgumentNullException("objectType");
            }
            if (string.IsNullOrEmpty(objectName))
            {
                throw new ArgumentNullException("objectName");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            // All four audit columns share this one timestamp, rounded to SQL datetime precision
            // and marked Utc.
            DateTime now = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            Insert insert = new Insert("Bradalin_def_translations") { Connection = conn };
            insert.SetValue(CultureField, culture);
            insert.SetValue(ObjectTypeField, objectType);
            insert.SetValue(ObjectNameField, objectName);
            insert.SetValue(PropertyNameField, propertyName);
            insert.SetValue(CreatedByField, createdBy);
            insert.SetValue(CreatedDateTimeField, now);
            insert.SetValue(ModifiedByField, createdBy);
            insert.SetValue(LastModifiedDateTimeField, now);
            insert.SetValue(InEnglishField, original);
            if (translation != null)
            {
                insert.SetValue(TranslationField, translation);
            }

            // The caller receives the Insert and is responsible for executing and disposing it, as
            // InsertObjectTranslationItems does with using.
            return insert;
        }

        /// <summary>
        /// Uses the connection's LoginID as the modifier.
        /// </summary>
        public static int QuickUpdate(string culture, string objectType, string original, string translation,
            IConnection conn)
        {
            return QuickUpdate(culture, objectType, original, translation, conn.LoginID, conn);
        }

        /// <summary>
        /// Sets Translation on every row of the culture and object type whose English text equals
        /// original, whatever its object name or property, and returns the number of rows changed.
        /// For example, translating "Save" once covers every object of that type with that text.
        /// </summary>
        public static int QuickUpdate(string culture, string objectType, string original, string translation,
            string modBy, IConnection conn)
        {
            DateTime now = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);
            using (Update update = new Update("Bradalin_def_translations") { Connection = conn })
            {
                update.SkipMemoryValidatorWarnings = true;
                update.SetValue(TranslationField, translation);
                update.SetValue(ModifiedByField, modBy);
                update.SetValue(LastModifiedDateTimeField, now);
                update.AddWhere(r => r.tf[CultureField] == culture);
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                update.AddWhere(r => r.tf[InEnglishField] == original);
                int affected = update.Execute();
                update.Dispose();
                return affected;
            }
        }

        /// <summary>
        /// Replaces InEnglish for the property in all cultures without touching Translation, and
        /// returns the number of affected rows.
        /// </summary>
        public static int NativeLanguageUpdate(string objectType, string objectName, string propertyName,
            string original, IConnection conn)
        {
            DateTime now = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);
            using (Update update = new Update("Bradalin_def_translations") { Connection = conn })
            {
                update.SkipMemoryValidatorWarnings = true;
                update.SetValue(InEnglishField, original);
                update.SetValue(ModifiedByField, conn.LoginID);
                update.SetValue(LastModifiedDateTimeField, now);
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                update.AddWhere(r => r.tf[ObjectNameField] == objectName);
                update.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                int affected = update.Execute();
                update.Dispose();
                return affected;
            }
        }

        public static int Update(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, IConnection conn)
        {
            return Update(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
        }

        /// <summary>
        /// Opens a connection from the session context for this single update and disposes it
        /// through using.
        /// </summary>
        public static int Update(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                return Update(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
            }
        }

        /// <summary>
        /// Returns 0 without writing when any row matching the keys and original already holds
        /// exactly this translation. Otherwise it runs UpdateQuery and returns its affected count.
        /// A null original drops that condition both in this check and in the update.
        /// </summary>
        public static int Update(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, string modBy, IConnection conn)
        {
            Query q = GetTranslations(culture, objectType, objectName, propertyName, original, null, conn);
            bool doUpdate = true;
            foreach (Record rec in q)
            {
                // The comparison uses string ==, which is ordinal; for example, stored "Speichern"
                // against new "Speichern" stops the update.
                if (rec.tf[MetaDataTranslationTable.TranslationField].FetchString() == translation)
                {
                    doUpdate = false;
                    break;
                }
            }
            if (doUpdate == false)
            {
                return 0;
            }
            using (InsertUpdate update =
                UpdateQuery(culture, objectType, objectName, propertyName, original, translation, modBy, conn))
            {
                int affected = update.Execute();
                update.Dispose();
                return affected;
            }
        }

        public static InsertUpdate UpdateQuery(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, ISessionContext context)
        {
            IConnection conn = new Connection(context);
            return UpdateQuery(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
        }

        public static InsertUpdate UpdateQuery(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, IConnection conn)
        {
            return UpdateQuery(culture, objectType, objectName, propertyName, original, translation, conn.LoginID, conn);
        }

        /// <summary>
        /// A null original or translation leaves that column unchanged. ObjectType is always a
        /// condition, while culture, name, property and original are conditions only when not null.
        /// Because original is both set and matched, InEnglish is written back with the value it
        /// already holds, so only Translation and the audit columns actually change.
        /// </summary>
        public static InsertUpdate UpdateQuery(string culture, string objectType, string objectName, string propertyName,
            string original, string translation, string modBy, IConnection conn)
        {
            DateTime now = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            using (Update update = new Update("Bradalin_def_translations") { Connection = conn })
            {
                update.SkipMemoryValidatorWarnings = true;
                if (original != null)
                {
                    update.SetValue(InEnglishField, original);
                }
                if (translation != null)
                {
                    update.SetValue(TranslationField, translation);
                }
                update.SetValue(ModifiedByField, modBy);
                update.SetValue(LastModifiedDateTimeField, now);
                if (culture != null)
                {
                    update.AddWhere(r => r.tf[CultureField] == culture);
                }
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                if (objectName != null)
                {
                    update.AddWhere(r => r.tf[ObjectNameField] == objectName);
                }
                if (propertyName != null)
                {
                    update.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                }
                if (original != null)
                {
                    update.AddWhere(r => r.tf[InEnglishField] == original);
                }
                return update;
            }
        }

        /// <summary>
        /// Works like UpdateQuery but executes at once and leaves original out of the condition, so
        /// a non-null original replaces InEnglish on all matched rows. Returns the number of
        /// affected rows.
        /// </summary>
        public static int UpdateAll(string culture, string objectType, string objectName, string propertyName,
            string original,
            string translation, IConnection conn)
        {
            DateTime now = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            using (Update update = new Update("Bradalin_def_translations") { Connection = conn })
            {
                update.SkipMemoryValidatorWarnings = true;
                if (original != null)
                {
                    update.SetValue(InEnglishField, original);
                }
                if (translation != null)
                {
                    update.SetValue(TranslationField, translation);
                }
                update.SetValue(ModifiedByField, conn.LoginID);
                update.SetValue(LastModifiedDateTimeField, now);
                if (culture != null)
                {
                    update.AddWhere(r => r.tf[CultureField] == culture);
                }
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                if (objectName != null)
                {
                    update.AddWhere(r => r.tf[ObjectNameField] == objectName);
                }
                if (propertyName != null)
                {
                    update.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                }
                int affected = update.Execute();
                update.Dispose();
                return affected;
            }
        }

        /// <summary>
        /// Renames a property path for one culture of an object without touching the texts or the
        /// audit columns, and returns the number of rows changed.
        /// </summary>
        public static int PropertyNameUpdate(string newPropertyName, string oldPropertyName, string objectType, string objectName, string culture, IConnection connection)
        {
            using (Update update = new Update("Bradalin_def_translations") { Connection = connection })
            {
                update.SkipMemoryValidatorWarnings = true;
                update.SetValue(PropertyNameField, newPropertyName);                
                update.AddWhere(r => r.tf[CultureField] == culture);
                update.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                update.AddWhere(r => r.tf[ObjectNameField] == objectName);
                update.AddWhere(r => r.tf[PropertyNameField] == oldPropertyName);

                int affected = update.Execute();
                update.Dispose();

                return affected;
            }
        }

        /// <summary>
        /// Each null argument drops its condition; for example, a null culture and null property
        /// remove every row of the object in all cultures.
        /// </summary>
        public static void Delete(string culture, string objectType, string objectName, string propertyName,
            IConnection conn)
        {
            using (var delete = new Delete("Bradalin_def_translations") { Connection = conn })
            {
                delete.SkipMemoryValidatorWarnings = true;
                if (culture != null)
                {
                    delete.AddWhere(r => r.tf[CultureField] == culture);
                }
                if (objectType != null)
                {
                    delete.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                }
                if (objectName != null)
                {
                    delete.AddWhere(r => r.tf[ObjectNameField] == objectName);
                }
                if (propertyName != null)
                {
                    delete.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                }

                delete.Execute();
            }
        }

        /// <summary>
        /// Builds an unexecuted delete across all cultures with no connection set, so the caller
        /// assigns one before executing it.
        /// </summary>
        public static Delete DeleteQuery(string objectType, string objectName, string propertyName)
        {
            var delete = new Delete("Bradalin_def_translations") { SkipMemoryValidatorWarnings = true };
            if (objectType != null)
            {
                delete.AddWhere(r => r.tf[ObjectTypeField] == objectType);
            }
            if (objectName != null)
            {
                delete.AddWhere(r => r.tf[ObjectNameField] == objectName);
            }
            if (propertyName != null)
            {
                delete.AddWhere(r => r.tf[PropertyNameField] == propertyName);
            }

            return delete;
        }

        /// <summary>
        /// Wraps an arbitrary row condition in an unexecuted delete with no connection set.
        /// </summary>
        public static Delete DeleteQuery(Expression<Func<Record, bool>> where)
        {
            var delete = new Delete("Bradalin_def_translations");
            delete.AddWhere(where);
            return delete;
        }

        /// <summary>
        /// Returns the Culture value of every row for the object and exact property path, one entry
        /// per row, with duplicates kept.
        /// </summary>
        public static List<string> GetExistingTranslationCultures(IConnection connection, string objectType, string objectName, string propertyName)
        {
            List<string> cultures = new List<string>();

            using (Query insertion = new Query())
            {
                insertion.Connection = connection;
                insertion.AddTable(new Table("Bradalin_def_translations"));
                insertion.AddWhere(r => r.tf[ObjectTypeField] == objectType);
                insertion.AddWhere(r => r.tf[ObjectNameField] == objectName);
                insertion.AddWhere(r => r.tf[PropertyNameField] == propertyName);
                insertion.AddField(CultureField);
                insertion.Connection = connection;

                foreach (var row in insertion.GetResults().ToList())
                {
                    // Only Culture is selected, so each row adds a single value.
                    foreach (var value in row.Values)
                    {
                        cultures.Add(value.ToString());
                    }
                }
            }
            return cultures;
        }
    }
}
