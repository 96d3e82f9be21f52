/*
 * Answers validation-list lookups from two sources: providers registered in a process-wide
 * dictionary, chosen when the part of a full name before the first dot matches a registered name,
 * and stored list definitions resolved through table metadata. Most lookups return rows as object
 * or string arrays, so callers read the columns by position. QueryValidParameterValues opens one
 * connection, copies the stored definition, lets a ValidationList build the base query, then adds
 * the list's own condition, a search prefix, a value filter and extra columns before reading the
 * rows. Delete relies on GetUsages and refuses to remove a list that any table field still uses as
 * its validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ValidationList.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace HEAT.ValidationList.Controllers
{
    public static class SCValidationListController
    {
        private const string ProviderSeparator = ".";
        private const string ValidationListTable = "Frs_def_validation_lists";

        /// <summary>
        /// Keys are compared case-insensitively, and every method here locks the dictionary itself
        /// around each read or write.
        /// </summary>
        private static readonly Dictionary<string, ISCValidationDataProvider> Providers =
            new Dictionary<string, ISCValidationDataProvider>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A provider whose Name matches an existing one in any letter case replaces it; a null
        /// provider throws.
        /// </summary>
        public static void RegisterValidationListProvider(ISCValidationDataProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));
            lock (Providers)
                Providers[provider.Name] = provider;
        }

        /// <summary>
        /// The provider part is everything before the first "."; for example "Ext.Items" looks up
        /// "Ext", and a name with no dot is looked up whole. Returns null for empty input or an
        /// unregistered name.
        /// </summary>
        public static ISCValidationDataProvider GetValidationListProviderByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            var providerName = fullName.Split(new[] { ProviderSeparator }, StringSplitOptions.None)[0];
            lock (Providers)
                return Providers.TryGetValue(providerName, out var provider) ? provider : null;
        }

        /// <summary>
        /// The prefix is stripped only when it names a registered provider: with "Ext" registered,
        /// "Ext.Items" gives "Items"; otherwise "Ext.Items" comes back unchanged.
        /// </summary>
        public static string GetValidationListNameByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return fullName;
            var index = fullName.IndexOf(ProviderSeparator, StringComparison.Ordinal);
            return GetValidationListProviderByFullName(fullName) != null && index >= 0 ? fullName.Substring(index + 1) : fullName;
        }

        /// <summary>
        /// A provider is asked for all of its fields by passing an empty prefix; otherwise the list
        /// is resolved by name and its table's field keys are returned, or an empty list when the
        /// definition, its table ref or the table is missing.
        /// </summary>
        public static List<string> GetFieldsFromValidationListByFullName(string fullName, ISessionContext sessionContext)
        {
            var provider = GetValidationListProviderByFullName(fullName);
            if (provider != null)
                return provider.GetFields(string.Empty, sessionContext).Select(f => f.FieldName).ToList();

            var definition = MetadataUtils.GetValidationListByName(GetValidationListNameByFullName(fullName), sessionContext);
            if (definition == null || string.IsNullOrEmpty(definition.TableRef))
                return new List<string>();
            var table = Meta.Readonly.Get<ITableMetaData>(definition.TableRef, sessionContext);
            return table == null ? new List<string>() : table.Fields.Keys.ToList();
        }

        /// <summary>
        /// Each row is [field name, display name or field name when blank, type]; the type comes
        /// from the callback, given a null table and request, or is "string" when no callback is
        /// passed. A null fieldName is treated as an empty prefix, and the result is empty when no
        /// provider matches.
        /// </summary>
        public static List<Array> GetFieldsListByValidationProvider(string objectId, string fieldName, ISessionContext sessionContext, Func<IFieldMetaData, ITableMetaData, HttpRequest, string> getFieldType)
        {
            var result = new List<Array>();
            var provider = GetValidationListProviderByFullName(objectId);
            if (provider == null)
                return result;
            foreach (var field in provider.GetFields(fieldName ?? string.Empty, sessionContext))
            {
                var displayName = string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;
                result.Add(new object[] { field.FieldName, displayName, getFieldType != null ? getFieldType(field, null, null) : "string" });
            }
            return result;
        }

        public static List<Array> GetSortableFieldsList(string objectId, string fieldName, ISessionContext sessionContext, Func<IFieldMetaData, ITableMetaData, HttpRequest, string> getFieldType)
        {
            // Drops rows whose type column is exactly "binary", compared case-sensitively.
            return GetFieldsListByValidationProvider(objectId, fieldName, sessionContext, getFieldType)
                .Where(r => (string)r.GetValue(2) != "binary")
                .ToList();
        }

        public static List<string[]> GetValidationListProviders(string name, ISessionContext sessionContext)
        {
            // The lock covers the whole query because ToList materialises the snapshot before the
            // lock is released.
            lock (Providers)
            {
                // Each provider name is returned twice, as [name, name], so the id and the label
                // are the same; an empty prefix returns every provider, sorted ignoring case.
                return Providers.Keys
                    .Where(k => string.IsNullOrEmpty(name) || k.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .Select(k => new[] { k, k })
                    .ToList();
            }
        }

        public static List<Array> GetValidationLists(string query, ISessionContext sessionContext)
        {
            // Row layout: [RecId, or Id when RecId is null; Name; TableRef; DisplayName, or Name
            // when it is null].
            return FindValidationLists(query, sessionContext)
                .Select(l => (Array)new object[] { l.RecId ?? l.Id, l.Name, l.TableRef, l.DisplayName ?? l.Name })
                .ToList();
        }

        /// <summary>
        /// Builds the same rows as GetValidationLists and also maps each list Name to rows of
        /// [field name, display name, data type]; lists with a blank or unresolved table get no
        /// entry. A later list with the same Name overwrites the earlier field entry.
        /// </summary>
        public static ValidationListsResult GetValidationListsWithFields(string query, ISessionContext sessionContext)
        {
            var result = new ValidationListsResult();
            foreach (var list in FindValidationLists(query, sessionContext))
            {
                result.validationLists.Add(new object[] { list.RecId ?? list.Id, list.Name, list.TableRef, list.DisplayName ?? list.Name });
                try
                {
                    var table = string.IsNullOrEmpty(list.TableRef) ? null : Meta.Readonly.Get<ITableMetaData>(list.TableRef, sessionContext);
                    if (table != null)
                        result.fields[list.Name] = table.Fields.Values
                            .Select(f => (Array)new object[] { f.FieldName, string.IsNullOrEmpty(f.DisplayName) ? f.FieldName : f.DisplayName, f.DataType.ToString() })
                            .ToList();
                }
                catch (Exception e)
                {
                    // A metadata failure for one list is recorded as "Name: message" and the loop
                    // goes on with the next list, whose row is still returned.
                    result.errors.Add(list.Name + ": " + e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// For the table objectId, each validated field whose validator resolves gives [list id,
        /// list name, field key, constraints as strings]; validators that do not resolve are
        /// skipped, and a null list Query yields an empty constraint array.
        /// </summary>
        public static List<Array> GetValidationListsWithConstraints(string objectId, ISessionContext sessionContext)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null || table.ValidatedFields == null)
                return result;
            foreach (var validated in table.ValidatedFields)
            {
                var list = Meta.Readonly.Get<IValidationListDefinition>(validated.Value.ValidatorRef, sessionContext);
                if (list == null)
                    continue;
                var constraints = list.Query == null ? new string[0] : list.Query.Select(c => c.ToString()).ToArray();
                result.Add(new object[] { list.RecId ?? list.Id, list.Name, validated.Key, constraints });
            }
            return result;
        }

        public static List<string[]> GetNumberFieldsByTableRef(string query, string validationListId, ISessionContext sessionContext)
        {
            // Keeps only fields that IsNumber accepts and whose names start with the query,
            // ignoring case; each row is [field name, display name or field name].
            return GetValidationListFields(validationListId, sessionContext)
                .Where(f => IsNumber(f.DataType))
                .Where(f => string.IsNullOrEmpty(query) || f.FieldName.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .Select(f => new[] { f.FieldName, string.IsNullOrEmpty(f.DisplayName) ? f.FieldName : f.DisplayName })
                .ToList();
        }

        public static List<string[]> GetPriceListLinkFieldsByTableRef(string query, string validationListId, ISessionContext sessionContext)
        {
            // Keeps fields whose link targets the price-list item table ref written here, compared
            // ignoring case, then applies the same name-prefix filter and row shape as
            // GetNumberFieldsByTableRef.
            return GetValidationListFields(validationListId, sessionContext)
                .Where(f => f.Link != null && string.Equals(f.Link.LinkTableRef, "FRS_PriceListItem#", StringComparison.OrdinalIgnoreCase))
                .Where(f => string.IsNullOrEmpty(query) || f.FieldName.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .Select(f => new[] { f.FieldName, string.IsNullOrEmpty(f.DisplayName) ? f.FieldName : f.DisplayName })
                .ToList();
        }

        public static List<string[]> GetUsages(string validatorRef, ISessionContext sessionContext)
        {
            var usages = new List<string[]>();
            // Loads the full metadata of every table one by one, so the cost grows with the number
            // of tables.
            foreach (var brief in Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext))
            {
                var table = Meta.Readonly.Get<ITableMetaData>(brief.TableRef, sessionContext);
                if (table?.ValidatedFields == null)
                    continue;
                // Each validated field whose ValidatorRef equals validatorRef, ignoring case, adds
                // a [TableRef, field key] pair.
                foreach (var validated in table.ValidatedFields.Where(v => string.Equals(v.Value.ValidatorRef, validatorRef, StringComparison.OrdinalIgnoreCase)))
                    usages.Add(new[] { table.TableRef, validated.Key });
            }
            return usages;
        }

        public static void Delete(string id, ISessionContext sessionContext, Action<ExceptionMessage> onError, IConnection connection = null)
        {
            // Deletion is blocked while any usage exists; the check runs before the delete call,
            // not in the same transaction.
            var usages = GetUsages(id, sessionContext);
            if (usages.Count > 0)
            {
                // Example message: "The validation list is used by Incident.Status,
                // Change.Status". With a null onError the delete is skipped and nothing is
                // reported.
                onError?.Invoke(new ExceptionMessage("The validation list is used by " + string.Join(", ", usages.Select(u => u[0] + "." + u[1]))));
                return;
            }
            // The optional connection is passed through so the caller can run the delete on its
            // own connection.
            Meta.Writable.Delete<ValidationListDefinition>(id, sessionContext, connection);
        }

        /// <summary>
        /// Reads the Definition column of the first row whose RecId matches and deserialises it
        /// from JSON; no row or an empty column gives null.
        /// </summary>
        public static SCValidationListDef GetValidationDef(string recId, IConnection connection)
        {
            // the list's stored definition row (Frs_def_validation_lists), by its RecId
            using (var query = new DataLayer.Query { Connection = connection, Top = 1 })
            {
                query.AddTable(ValidationListTable);
                query.AddFields("Definition");
                query.AddWhere(r => r.tf["RecId"] == recId);
                var definition = query.Select(r => r.tf["Definition"].GetString()).FirstOrDefault();
                return string.IsNullOrEmpty(definition) ? null : JsonReadWrite.JsonSerializer.Instance.Deserialize<SCValidationListDef>(definition);
            }
        }

        /// <summary>
        /// Looks the list up by validationRecId first and falls back to validationName only when
        /// that fails. A result that is not a concrete ValidationListDefinition gives null.
        /// </summary>
        public static SCValidationListDef GetValidationListDefinition(string recId, string validationRecId, string validationName, ValidationListConfig config, IConnection connection, ISessionContext sessionContext)
        {
            IValidationListDefinition definition = null;
            if (!string.IsNullOrEmpty(validationRecId))
                definition = Meta.Readonly.Get<IValidationListDefinition>(validationRecId, sessionContext, connection);
            if (definition == null && !string.IsNullOrEmpty(validationName))
                definition = MetadataUtils.GetValidationListByName(validationName, sessionContext, connection);
            var source = definition as ValidationListDefinition;
            if (source == null)
                return null;
            // The properties are copied into a new object, so setting QueryNameValue on it later
            // leaves the metadata definition untouched; IsPreDefinedList stays false.
            return new SCValidationListDef
            {
                Id = source.Id,
                RecId = source.RecId,
                Name = source.Name,
                TableRef = source.TableRef,
                DisplayName = source.DisplayName,
                Description = source.Description,
                DisplayValue = source.DisplayValue,
                StoreValue = source.StoreValue,
                SortField = source.SortField,
                Sort = source.Sort,
                Query = source.Query,
                Source = source.Source,
                Translated = source.Translated,
                AutoSelectSingleValue = source.AutoSelectSingleValue,
                SkipConstraintCondition = source.SkipConstraintCondition,
                IsBradalinOwned = source.IsBradalinOwned,
                IsFrsOwned = source.IsFrsOwned,
                Permissions = source.Permissions,
                LastModified = source.LastModified,
                ModifiedBy = source.ModifiedBy,
                Revision = source.Revision,
                TenantMetaRevision = source.TenantMetaRevision
            };
        }

        /// <summary>
        /// Returns rows of [RecId, stored value, display value, price, empty attachment id, one
        /// value per configured additional field, and the table ref only for object-query lists].
        /// No definition gives an empty list.
        /// </summary>
        public static List<List<object>> QueryValidParameterValues(string recId, string validationRecId, string validationName, string query, string customerLocation,
            ValidationListConfig config, List<ValidationListConstraint> constraints, int maxRecords, List<string> values, ISessionContext sessionContext)
        {
            // each row: RecId, stored value, display value, price, attachment, the configured additional fields, and the table for object queries
            var rows = new List<List<object>>();
            // The same connection serves the definition lookup and the query, and all rows are
            // read before it is disposed.
            using (var connection = new Connection(sessionContext))
            {
                var definition = GetValidationListDefinition(recId, validationRecId, validationName, config, connection, sessionContext);
                if (definition == null)
                    return rows;
                // The constraints become one equality filter each inside MakeQuery, so they must
                // be set before it runs.
                definition.QueryNameValue = constraints;
                var list = new Models.ValidationList(sessionContext);
                // A null recId means MakeQuery adds no RecId filter; the whole list is queried.
                var listQuery = list.MakeQuery(null, connection, definition, query, sessionContext);
                var key = listQuery.FirstTable.TableKey;
                var table = Meta.Readonly.Get<ITableMetaData>(definition.TableRef, sessionContext);
                var additional = config?.configData?.validationListAdditionalConfig ?? new List<ValidationListAdditionalField>();
                // Keeps one entry per config item, in config order, with null where the field is
                // missing or the table did not resolve, so the extra columns in each row line up
                // with the config positions.
                var additionalFields = additional.Select(f => table != null && table.Fields.ContainsKey(f.fieldName ?? string.Empty) ? f.fieldName : null).ToList();
                // Each existing field is added to the query once, even if the config repeats it.
                foreach (var field in additionalFields.Where(f => f != null).Distinct(StringComparer.OrdinalIgnoreCase))
                    listQuery.AddField(key, field);
                // The list's stored condition is turned into SQL; fields from the form side
                // resolve against the placeholder record built below.
                var condition = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(string.Empty, definition, sessionContext).Condition;
                if (condition != null)
                {
                    // the list's own query, with no form record behind it
                    var form = new DataModel();
                    // The record gets recId, or an empty id when recId is null, and is the only
                    // object in the model.
                    var record = new DataObject(listQuery.FirstTable.Table) { RecordId = recId ?? string.Empty };
                    form.Objects.Add(record.RecordId, record);
                    listQuery.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(condition, new ObjectFieldResolver(form, recId), new QueryFieldResolver(null, key), sessionContext));
                }
                // The search matches the start of the display field, falling back to the store
                // field and then RecId: query "ab" adds LIKE "ab%".
                var displayField = definition.DisplayValue?.FieldRef ?? definition.StoreValue?.FieldRef ?? "RecId";
                if (!string.IsNullOrEmpty(query))
                    listQuery.AddWhere(r => SQLFunctions.Like(r.of[key, displayField], query + "%"));
                if (values != null && values.Count > 0)
                {
                    // Values are matched against the stored field, not the displayed one.
                    var storeField = definition.StoreValue?.FieldRef ?? "RecId";
                    listQuery.AddWhere(r => r.of[key, storeField].In(values));
                }
                // Zero or a negative maxRecords leaves the row count unlimited.
                if (maxRecords > 0)
                    listQuery.Top = maxRecords;
                foreach (Record record in listQuery)
                {
                    // Price is 0 when the list table has no Price field or the value is null; the
                    // attachment column is always empty here.
                    var row = new List<object> { record.of[key, "RecId"].GetString(), list.Value(record), list.Display(record), list.Price(record, sessionContext), string.Empty };
                    // Unmatched config entries give a null column, keeping the row width fixed.
                    row.AddRange(additionalFields.Select(f => f == null ? null : record.of[key, f].GetValue()));
                    if (definition.Source == ValidationListSource.ObjectQuery)
                        row.Add(definition.TableRef);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static List<List<object>> QuerySpecificValidationListValues(string recId, string validationRecId, string validationName, string customerLocation,
            ValidationListConfig config, List<ValidationListConstraint> constraints, List<string> values, ISessionContext sessionContext)
        {
            // Passes no search text and the number of values as the row limit: values "a" and "b"
            // give at most 2 rows. Null or empty values give 0, meaning no limit and no value
            // filter.
            return QueryValidParameterValues(recId, validationRecId, validationName, string.Empty, customerLocation, config, constraints, values?.Count ?? 0, values, sessionContext);
        }

        /// <summary>
        /// Matches the query anywhere in the name, ignoring case, and treats a null name as empty;
        /// results are sorted by name ignoring case.
        /// </summary>
        private static IEnumerable<IValidationListDefinition> FindValidationLists(string query, ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext)
                .Where(l => string.IsNullOrEmpty(query) || (l.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty when the id is blank, the list does not resolve, it has no table ref, or the table
        /// is missing.
        /// </summary>
        private static IEnumerable<IFieldMetaData> GetValidationListFields(string validationListId, ISessionContext sessionContext)
        {
            var list = string.IsNullOrEmpty(validationListId) ? null : Meta.Readonly.Get<IValidationListDefinition>(validationListId, sessionContext);
            if (list == null || string.IsNullOrEmpty(list.TableRef))
                return Enumerable.Empty<IFieldMetaData>();
            var table = Meta.Readonly.Get<ITableMetaData>(list.TableRef, sessionContext);
            return table == null ? Enumerable.Empty<IFieldMetaData>() : table.Fields.Values;
        }

        /// <summary>
        /// Classifies by the enum member's name, not its value: a member named "BigInt" lowercases
        /// to "bigint", which contains "int", so it counts as a number.
        /// </summary>
        private static bool IsNumber(global::MetaDataDefinition.DBDataType dataType)
        {
            var name = dataType.ToString().ToLowerInvariant();
            return name.Contains("int") || name.Contains("decimal") || name.Contains("money") || name.Contains("float")
                || name.Contains("double") || name.Contains("numeric") || name.Contains("real") || name.Contains("number");
        }
    }
}
