/*
 * Keeps per-language translations in step with metadata objects as they are loaded, inserted,
 * updated and deleted. On load, a non-default language pack replaces the instance's localizable
 * values with translations fetched for the object and the objects its attributes reference.
 * Insert, update and delete create, refresh or remove translation rows across the supported
 * language packs. Each handler uses the caller's connection when one is given, and otherwise opens
 * its own and disposes it in finally. For quick action metadata, a property filter decides which
 * field-value properties are translated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Localization {


    internal class LocalizationMetadataProcessor : IMetaDataProcessor {
        public bool ShouldLoad(MetaDataProcessorContext context) {
            return true;
        }

        public void AfterLoad(MetaDataProcessorContext context, IConnection outerConnection = null) {
            ISessionContext session = context.Session;

            // The default language pack needs no translation, so the loaded instance is left as it
            // is.
            if (session.IsDefaultLanguagePack())
                return;

            // Metadata types marked with LanguagePackIndependent skip translation entirely.
            if (context.MetaDataType.CustomAttributes.All(x => x.AttributeType != typeof(LanguagePackIndependent))) {
                string objectName = context.Id;
                // The set holds the referenced object names plus the object's own id, so one
                // lookup fetches translations for all of them; the HashSet keeps a name from being
                // listed twice.
                HashSet<string> objsNames = MetaDataLocalization.LocalizableValuesCollector.GetAtrributeReferencedObjectNames(context.MetaDataInstance);
                objsNames.Add(objectName);

                IConnection connection = outerConnection ?? new Connection(context.Session);
                try {
                    Dictionary<string, string> translations = MetaDataTranslationTable.GetObjectTranslationItems(session.LanguagePack(), context.Table, objsNames.ToArray(), connection);
                    context.MetaDataInstance = MetaDataLocalization.TranslateLocalizableValues(session.LanguagePack(), context.MetaDataInstance, translations);
                }
                finally {
                    // Only a connection created in this method is disposed; a connection supplied
                    // by the caller stays open for the caller to manage.
                    if (outerConnection == null) {
                        connection.Dispose();
                    }
                }
            }
        }

        public void AfterInsert(MetaDataProcessorContext context, IConnection outerConnection = null) {
            // Rule override and stored expression metadata get no translation rows; AfterUpdate
            // skips them in the same way.
            if (context.MetaDataType == typeof(RuleOverrideMetaData) || context.MetaDataType == typeof(StoredExpressionMetaData))
                return;

            IConnection connection = outerConnection ?? new Connection(context.Session);
            try {
                Func<string, bool> filter = GetTranslationPropertyFilteringFunction(context.MetaDataType, context.MetaDataInstance, context.Session);
                MetaDataTranslationTable.InitObjectTranslationForSupportedLanguagePackages(context.MetaDataInstance, filter, context.Session, connection);
                // This runs after the generic translation rows, and it only adds column header
                // rows for grids.
                InitObjectGridTranslationForSupportedLanguagePackages(context, connection);
            }
            finally {
                if (outerConnection == null) {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// For grid metadata, adds a header translation row for each supported language pack and
        /// column that has none yet. The row is keyed in Frs_def_grids by the path
        /// "Columns/{FieldRef}/Header" and seeded with the column's current Header. For example,
        /// two packs and three columns give six existence checks and up to six inserts.
        /// </summary>
        private void InitObjectGridTranslationForSupportedLanguagePackages(MetaDataProcessorContext context, IConnection connection) {
            if (context.MetaDataType != typeof(GridMetaData))
                return;

            List<string> supportedLanguagePacks = LocalizationUtils.GetSupportedLanguagePacks(context.Session, connection);
            string objectName = ((IReadOnlyMetaData)context.MetaDataInstance).Id;

            // The query is lazy, so each existence check and insert build runs only as the foreach
            // below enumerates it. This means checks interleave with inserts that were already
            // executed.
            var insertUpdatesToExecute =
                supportedLanguagePacks
                    .Select(languagePack => new {
                        languagePack,
                        columns = ((GridMetaData)context.MetaDataInstance).Columns
                    })
                    .SelectMany(a =>
                        a.columns
                            .Select(column => new { column, pName = $"Columns/{column.FieldRef}/Header" })
                            .Select(c => new { c, checkQry = MetaDataTranslationTable.GetTranslations(a.languagePack, "Frs_def_grids", objectName, c.pName, connection: connection) })
                            .Where(c => !c.checkQry.Any())
                            .Select(c => MetaDataTranslationTable.InsertQuery(a.languagePack, "Frs_def_grids", objectName, c.c.pName, c.c.column.Header, connection: connection))
                    );

            // Enumerating the query here performs the lookups and runs each pending insert in
            // turn.
            foreach (InsertUpdate insertUpdate in insertUpdatesToExecute) {
                insertUpdate.Execute();
            }
        }

        public void AfterUpdate(MetaDataProcessorContext context, IConnection outerConnection = null) {
            if (context.MetaDataType == typeof(RuleOverrideMetaData) || context.MetaDataType == typeof(StoredExpressionMetaData))
                return;

            IConnection connection = outerConnection ?? new Connection(context.Session);
            try {
                Func<string, bool> filter = GetTranslationPropertyFilteringFunction(context.MetaDataType, context.MetaDataInstance, context.Session);
                MetaDataTranslationTable.UpdateObjectTranslationItems(context.MetaDataInstance, filter, context.Session, connection);
            }
            finally {
                if (outerConnection == null) {
                    connection.Dispose();
                }
            }
        }

        public void AfterDelete(MetaDataProcessorContext context, IConnection outerConnection = null) {
            IConnection connection = outerConnection ?? new Connection(context.Session);
            try {
                // Removes the translation rows for this table and object id across the supported
                // language packs; there is no type exclusion here as there is for insert and
                // update.
                MetaDataTranslationTable.DeleteObjectTranslationForSupportedLanguagePackages(context.Table, context.Id, context.Session, connection);
            }
            finally {
                if (outerConnection == null) {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns null unless the metadata is a quick action of type CreateObject, UpdateObject or
        /// InsertChildObject whose target table metadata exists and has ValidatedFields; in that
        /// case it returns a filter over translatable property names.
        /// </summary>
        private static Func<string, bool> GetTranslationPropertyFilteringFunction(Type t, object def, ISessionContext context) {
            Func<string, bool> filter = null;
            if (typeof(IQuickActionMetaData).IsAssignableFrom(t)) {
                var quickActionMeta = (IQuickActionMetaData) def;
                if (Enum.TryParse(quickActionMeta.ActionType, out QuickActionType quickActionType)) {
                    if (quickActionType == QuickActionType.CreateObject || quickActionType == QuickActionType.UpdateObject || quickActionType == QuickActionType.InsertChildObject) {
                        var quickActionTableMeta = Meta.Readonly.Get<ITableMetaData>(quickActionMeta.TableRef, context);
                        if (quickActionTableMeta != null && quickActionTableMeta.ValidatedFields != null) {
                            filter = propertyName => {
                                string fieldName;
                                IReadOnlyList<IFieldValue> fieldValues;
                                IFieldValue fieldValue;

                                const string fieldValues_ = "FieldValues/";
                                if (propertyName.StartsWith(fieldValues_)) {
                                    // Takes the text between the prefix and the last slash, e.g.
                                    // "FieldValues/Status/Caption" gives start 12 and length 18 -
                                    // 12 = 6, which is "Status".
                                    fieldName = propertyName.Substring(fieldValues_.Length, propertyName.LastIndexOf('/') - fieldValues_.Length);

                                    switch (quickActionType) {
                                        case QuickActionType.CreateObject:
                                        case QuickActionType.UpdateObject: fieldValues = ((IUpdateObjectActionMetaData) quickActionMeta).FieldValues; break;
                                        case QuickActionType.InsertChildObject: fieldValues = ((IInsertChildObjectActionMetaData) quickActionMeta).FieldValues; break;
                                        default: throw new NotSupportedException($"Quick action type '{quickActionType}' is not supported for translation");
                                    }

                                    fieldValue = fieldValues.FirstOrDefault(f => f.FieldName == fieldName);
                                    // A property for a field with no FieldValues entry is not
                                    // translated.
                                    if (fieldValue == null)
                                        return false;

                                    // A field is excluded when its expression is null or is not a
                                    // $(Prompt call (case-insensitive) and the target table
                                    // validates that field; prompt expressions and fields that are
                                    // not validated stay translatable.
                                    if (fieldValue.ExpressionText == null || !fieldValue.ExpressionText.StartsWith("$(Prompt", StringComparison.OrdinalIgnoreCase))
                                        if (quickActionTableMeta.ValidatedFields.ContainsKey(fieldName))
                                            return false;
                                }

                                // Properties outside the FieldValues/ prefix always pass the
                                // filter.
                                return true;
                            };
                        }
                    }
                }
            }

            return filter;
        }
    }
}
