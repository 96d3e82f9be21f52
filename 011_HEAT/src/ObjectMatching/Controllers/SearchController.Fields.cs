/*
 * Derives search-UI descriptions of a table's fields and relationships from read-only metadata.
 * GetTable resolves the table from its id. OrderedFields filters fields by a typed prefix and
 * sorts them by display name. IsFieldSearchable drops hidden, internal and binary fields, and
 * GetSearchFieldType maps each field to string, list, link, date, boolean, number or binary. Field
 * lists come back as object arrays holding name, display name and type in positions 0 to 2, and
 * the grouping and by-type variants filter on position 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace HEAT.ObjectMatching.Controllers
{
    public static partial class SearchController
    {
        /// <summary>
        /// Cardinalities treated as pointing to at most one record on the far side.
        /// GetXToOneRelatedObjects and GetRelatedFieldsLists keep only relationships whose
        /// ThereCardinality is in this set.
        /// </summary>
        private static readonly RelationshipCardinality[] ToOneCardinalities =
        {
            RelationshipCardinality.ExactlyOne, RelationshipCardinality.One, RelationshipCardinality.ZeroOne,
            RelationshipCardinality.ZeroOrOne, RelationshipCardinality.OneOne, RelationshipCardinality.One_One,
            RelationshipCardinality.OneToOne, RelationshipCardinality.ManyToOne
        };

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A null field is "string". A field
        /// listed in the table's ValidatedFields is "list" even if it also has a link. Only then is
        /// a linked field "link", and only after that is the lowercased data type name tested by
        /// substring. For example, "DateTime" becomes "datetime" and matches "date", "Int32"
        /// matches "int" and is "number", and "Guid" reaches the binary check.
        /// </summary>
        public static string GetSearchFieldType(IFieldMetaData field, ITableMetaData table, HttpRequest request)
        {
            if (field == null)
                return "string";
            if (table != null && table.ValidatedFields != null && table.ValidatedFields.ContainsKey(field.FieldName))
                return "list";
            if (field.Link != null)
                return "link";

            var dataType = field.DataType.ToString().ToLowerInvariant();
            if (dataType.Contains("date") || dataType.Contains("time"))
                return "date";
            if (dataType.Contains("bool") || dataType == "bit")
                return "boolean";
            if (dataType.Contains("int") || dataType.Contains("decimal") || dataType.Contains("money") || dataType.Contains("float")
                || dataType.Contains("double") || dataType.Contains("numeric") || dataType.Contains("short") || dataType.Contains("long")
                || dataType.Contains("real") || dataType.Contains("number") || dataType == "byte")
                return "number";
            // A type name that contains "byte" but is not exactly "byte" ends up here, because the
            // number check accepts only the exact name.
            if (dataType.Contains("guid") || dataType.Contains("binary") || dataType.Contains("blob") || dataType.Contains("image") || dataType.Contains("byte"))
                return "binary";
            return "string";
        }

        /// <summary>
        /// Hidden and internal fields are rejected before anything else. The table is looked up
        /// only when the caller passed none, and every type except "binary" counts as searchable.
        /// Loops over a table pass it in to avoid one metadata lookup per field.
        /// </summary>
        public static bool IsFieldSearchable(string tableRef, IFieldMetaData field, ISessionContext sessionContext, ITableMetaData table = null)
        {
            if (field == null || field.HideFromUI || field.IsInternal)
                return false;
            if (table == null)
                table = GetTable(tableRef, sessionContext);
            return GetSearchFieldType(field, table, null) != "binary";
        }

        /// <summary>
        /// Each row holds the field name, display name, search type and validator reference, which
        /// is empty when the field is not validated. The fifth element is the comma-joined result
        /// of validationListFields for that validator. It is empty when there is no validator, no
        /// delegate or a null result. An unknown or empty objectId yields an empty list.
        /// </summary>
        public static List<Array> GetFieldsList(string objectId, string fieldName, Func<string, ISessionContext, List<string>> validationListFields, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null)
                return result;

            foreach (var field in OrderedFields(table, fieldName))
            {
                if (!IsFieldSearchable(objectId, field, sessionContext, table))
                    continue;
                string validatorRef = null;
                IValidatedFieldMetaData validated;
                if (table.ValidatedFields != null && table.ValidatedFields.TryGetValue(field.FieldName, out validated))
                    validatorRef = validated.ValidatorRef;
                var listFields = validatorRef != null && validationListFields != null ? validationListFields(validatorRef, sessionContext) : null;
                result.Add(new object[]
                {
                    field.FieldName, DisplayName(field), GetSearchFieldType(field, table, null), validatorRef ?? string.Empty,
                    listFields != null ? string.Join(",", listFields) : string.Empty
                });
            }
            return result;
        }

        public static List<Array> GetSearchableFields(string objectId, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null)
                return result;
            foreach (var field in OrderedFields(table, null))
            {
                if (IsFieldSearchable(objectId, field, sessionContext, table))
                    result.Add(new object[] { field.FieldName, DisplayName(field), GetSearchFieldType(field, table, null) });
            }
            return result;
        }

        /// <summary>
        /// Applies the same filtering as GetFieldsList and also skips fields that are not stored or
        /// that are localizable. Rows carry only the first three columns.
        /// </summary>
        public static List<Array> GetSortableFieldsList(string objectId, string fieldName, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null)
                return result;
            foreach (var field in OrderedFields(table, fieldName))
            {
                if (!field.Stored || field.IsLocalizable || !IsFieldSearchable(objectId, field, sessionContext, table))
                    continue;
                result.Add(new object[] { field.FieldName, DisplayName(field), GetSearchFieldType(field, table, null) });
            }
            return result;
        }

        /// <summary>
        /// Starts from the sortable list and drops rows whose type in position 2 is "link".
        /// </summary>
        public static List<Array> GetGroupFieldsList(string objectId, string fieldName, ISessionContext sessionContext)
        {
            return GetSortableFieldsList(objectId, fieldName, sessionContext)
                .Where(r => (string)r.GetValue(2) != "link")
                .ToList();
        }

        public static List<Array> GetFieldsListByType(string objectId, string fieldName, string fieldType, ISessionContext sessionContext)
        {
            return GetFieldsListFilteredByType(objectId, fieldName, string.IsNullOrEmpty(fieldType) ? null : new[] { fieldType }, sessionContext);
        }

        /// <summary>
        /// Builds the full list without validation-list lookups, so position 4 is always empty
        /// here. It then keeps the rows whose type matches any requested type, ignoring case. A
        /// null or empty type array returns everything, and GetFieldsListByType turns a null or
        /// empty single type into that case.
        /// </summary>
        public static List<Array> GetFieldsListFilteredByType(string objectId, string fieldName, string[] fieldTypes, ISessionContext sessionContext)
        {
            var all = GetFieldsList(objectId, fieldName, null, sessionContext);
            if (fieldTypes == null || fieldTypes.Length == 0)
                return all;
            return all.Where(r => fieldTypes.Contains((string)r.GetValue(2), StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Returns validated field names sorted case-insensitively. The list is empty when the
        /// table or its ValidatedFields is missing.
        /// </summary>
        public static List<string> GetFieldsWithValidationLists(string objectId, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            if (table == null || table.ValidatedFields == null)
                return new List<string>();
            return table.ValidatedFields.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<Array> GetRelatedObjects(string objectId, ISessionContext sessionContext)
        {
            return GetRelatedObjects(objectId, GetTable(objectId, sessionContext), sessionContext);
        }

        /// <summary>
        /// Rows are tag, display name and cardinality text. The display name falls back to the tag
        /// when absent, and sorting uses the same fallback. The cardinality text prefers the
        /// Cardinality string and otherwise uses ThereCardinality's enum name.
        /// </summary>
        public static List<Array> GetRelatedObjects(string objectId, ITableMetaData table, ISessionContext sessionContext)
        {
            var result = new List<Array>();
            if (table == null || table.Relationships == null)
                return result;
            foreach (var relationship in table.Relationships.Values.OrderBy(r => r.DisplayName ?? r.Tag, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(new object[] { relationship.Tag, relationship.DisplayName ?? relationship.Tag, relationship.Cardinality ?? relationship.ThereCardinality.ToString() });
            }
            return result;
        }

        /// <summary>
        /// Lists the to-one relationships first, in dictionary enumeration order, followed by every
        /// validated field, and position 2 says which kind each row is. A validated field's row
        /// uses the field name as key. Its display text comes from validationListName and falls
        /// back to the validator reference when the delegate is null or returns null.
        /// </summary>
        public static List<Array> GetXToOneRelatedObjects(string objectId, Func<string, string> validationListName, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null)
                return result;
            if (table.Relationships != null)
            {
                foreach (var relationship in table.Relationships.Values.Where(r => ToOneCardinalities.Contains(r.ThereCardinality)))
                    result.Add(new object[] { relationship.Tag, relationship.DisplayName ?? relationship.Tag, "relationship" });
            }
            if (table.ValidatedFields != null)
            {
                foreach (var validated in table.ValidatedFields)
                {
                    var name = validationListName != null ? validationListName(validated.Value.ValidatorRef) : validated.Value.ValidatorRef;
                    result.Add(new object[] { validated.Key, name ?? validated.Value.ValidatorRef, "validationlist" });
                }
            }
            return result;
        }

        /// <summary>
        /// For each to-one relationship, the third element is the array of LinkTableFieldMapping
        /// keys. It is an empty array when there is no mapping.
        /// </summary>
        public static List<Array> GetRelatedFieldsLists(string objectId, ISessionContext sessionContext)
        {
            var table = GetTable(objectId, sessionContext);
            var result = new List<Array>();
            if (table == null || table.Relationships == null)
                return result;
            foreach (var relationship in table.Relationships.Values.Where(r => ToOneCardinalities.Contains(r.ThereCardinality)))
            {
                var fields = relationship.LinkTableFieldMapping != null ? relationship.LinkTableFieldMapping.Keys.ToArray() : new string[0];
                result.Add(new object[] { relationship.Tag, relationship.DisplayName ?? relationship.Tag, fields });
            }
            return result;
        }

        /// <summary>
        /// Null or empty ids return null without consulting metadata, and the list builders answer
        /// that with an empty result.
        /// </summary>
        private static ITableMetaData GetTable(string objectId, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(objectId))
                return null;
            return Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
        }

        /// <summary>
        /// With a prefix, a field is kept if either its field name or its display name starts with
        /// it, ignoring case. For example, prefix "cre" keeps a field named "CreatedBy" and one
        /// displayed as "Created On". The result is always sorted by display name,
        /// case-insensitively.
        /// </summary>
        private static IEnumerable<IFieldMetaData> OrderedFields(ITableMetaData table, string fieldNameStart)
        {
            IEnumerable<IFieldMetaData> fields = table.Fields.Values;
            if (!string.IsNullOrEmpty(fieldNameStart))
                fields = fields.Where(f => f.FieldName.StartsWith(fieldNameStart, StringComparison.OrdinalIgnoreCase)
                    || DisplayName(f).StartsWith(fieldNameStart, StringComparison.OrdinalIgnoreCase));
            return fields.OrderBy(DisplayName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the field name when the display name is null or empty, so sorting and prefix
        /// matching always get a value.
        /// </summary>
        private static string DisplayName(IFieldMetaData field)
        {
            return string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;
        }
    }
}
