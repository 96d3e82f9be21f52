/*
 * Builds and updates pick-list data whose values may have a translated column for each enabled
 * language. The read method looks up the pick-list definition and its table, turns the store and
 * display fields into one entry per column, including a translated column for each non-default
 * culture when a field is localizable, and queries those columns for every row. The two write
 * methods map each field and language to the column the read method would return and write all
 * values in one UPDATE keyed by the table's primary key. Both directions use
 * ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture, so column names match on read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class AdminAPI
    {
        /// <summary>
        /// Returns the column descriptions and raw rows for a pick list. Example: store field Code
        /// and localizable display field Name, with two enabled non-default cultures, give the
        /// entries Code, Name, Name for the first culture and Name for the second, so
        /// AllFieldsCount is 4. Each row also holds the primary key, giving 5 values.
        /// </summary>
        private static object GetValidationListDataWithLocalizedValues(string validatorRecId, string searchPattern, ISessionContext sessionContext)
        {
            var def = Meta.Readonly.Get<IValidationListDefinition>(validatorRecId, sessionContext, null);
            if (def == null)
            {
                // An unknown pick-list id is an error, not an empty result.
                throw new ApplicationException(S._S("Pick list {0} not found.", validatorRecId));
            }

            var tableMeta = Meta.Readonly.Get<ITableMetaData>(def.TableRef, sessionContext, null);
            var fieldNames = new List<string>();
            // The store field comes first and the display field is added only if it differs, so a
            // pick list that stores and shows the same field gets one column.
            if (def.StoreValue != null)
            {
                fieldNames.Add(def.StoreValue.FieldRef);
            }
            if (def.DisplayValue != null && !fieldNames.Contains(def.DisplayValue.FieldRef))
            {
                fieldNames.Add(def.DisplayValue.FieldRef);
            }

            var enabledCultures = LocalizationController.GetEnabledCultures(sessionContext);
            var allFields = new List<LocalizedField>();
            foreach (var fieldRef in fieldNames)
            {
                allFields.Add(new LocalizedField(fieldRef));
                IFieldMetaData field;
                // A field missing from the table metadata still gets its base entry, just without
                // translated columns.
                if (tableMeta.Fields.TryGetValue(fieldRef, out field) && field.IsLocalizable)
                {
                    // The default language pack uses the base column, so it is skipped here to
                    // avoid a duplicate column.
                    foreach (var culture in enabledCultures.Where(c => !c.LanguagePack.Equals(Global.Localization.DefaultLanguagePack)))
                    {
                        allFields.Add(new LocalizedField(fieldRef, ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(fieldRef, culture.LanguagePack), culture.LanguagePack, culture.DisplayName));
                    }
                }
            }

            var query = new Query();
            query.AddTable(tableMeta.TableName);
            // The primary key is added before the pick-list columns, so in each row it comes
            // before the values that line up with allFields.
            query.AddField(tableMeta.PrimaryKeyFieldRef);
            query.AddFields(allFields.Select(f => f.QueryName).ToArray());
            // Filtering is a contains-match on the display field only. Without a display field,
            // the search pattern is ignored and every row is returned.
            if (!string.IsNullOrEmpty(searchPattern) && def.DisplayValue != null)
            {
                var displayField = def.DisplayValue.FieldRef;
                query.AddWhere(r => SQLFunctions.Like(r.tf[displayField], (DataValue)("%" + searchPattern + "%")));
            }
            // The field list is captured after every AddField call, so the row arrays follow
            // exactly the columns the query returns.
            var fieldsAdded = query.Fields.ToArray();

            var data = new List<object[]>();
            using (var conn = new Connection(sessionContext))
            {
                query.Connection = conn;
                foreach (var record in query)
                {
                    var row = new object[fieldsAdded.Length];
                    for (var i = 0; i < fieldsAdded.Length; i++)
                    {
                        // Database nulls become empty strings, so the client never receives null
                        // cells.
                        row[i] = record.tf[fieldsAdded[i].ResultName].GetValue() ?? string.Empty;
                    }
                    data.Add(row);
                }
            }

            return new
            {
                allFields = allFields.Select(f => new { name = f.Name, language = f.Language, cultureDisplayName = f.CultureDisplayName }),
                data = data,
                AllFieldsCount = allFields.Count,
                tableRef = def.TableRef,
                IsLocalizedData = true
            };
        }

        /// <summary>
        /// Writes all given field values for one record in a single UPDATE. It also sets LastModBy
        /// to the current login and LastModDateTime to UTC now. A null or empty list returns before
        /// any connection is opened, so no audit columns are touched.
        /// </summary>
        internal static void UpdateValidationListValueWithTable(ITableMetaData table, string recId, List<UpdateLocalizedField> values, ISessionContext sessionContext)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            using (var conn = new Connection(sessionContext))
            {
                var update = new Update(table.TableName) { Connection = conn };
                foreach (var value in values)
                {
                    // An empty language, or the default one compared case-insensitively, writes
                    // the base column. Any other language is mapped to that field's translated
                    // column name.
                    var column = string.IsNullOrEmpty(value.LanguagePackId) || value.LanguagePackId.Equals(Global.Localization.DefaultLanguagePack, StringComparison.OrdinalIgnoreCase)
                        ? value.FieldName
                        : ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(value.FieldName, value.LanguagePackId);
                    update.SetValue(column, value.Value);
                }
                update.SetValue("LastModBy", sessionContext.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                var keyField = table.PrimaryKeyFieldRef;
                // The primary key filter limits the update to the one record recId.
                update.AddWhere(r => r.tf[keyField] == (DataValue)recId);
                update.Execute();
            }
        }

        /// <summary>
        /// Updates one field of one record in the given language, using this instance's session. If
        /// the table is unknown or field is null, it returns silently without writing.
        /// </summary>
        public void UpdateObjectField(string tableRef, string objectId, LocalizedField field, string value)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext, null);
            if (table == null || field == null)
            {
                return;
            }

            UpdateValidationListValueWithTable(table, objectId, new List<UpdateLocalizedField>
            {
                new UpdateLocalizedField { FieldName = field.Name, LanguagePackId = field.Language, Value = value }
            }, SessionContext);
        }
    }
}
