/*
 * Extension helpers that grow an ObjectQuery from loose inputs: a field reference with an optional
 * table prefix, a field to sort by, a string comparison turned into a WHERE condition, and
 * metadata expressions turned into SQL. Unqualified fields resolve against the query's first
 * table, and LIKE patterns escape the value's wildcard characters.
 */
using System;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static class ObjectQueryFieldExtensions
    {
        public static ObjectField FindOrAddField(this ObjectQuery query, string fieldRef)
        {
            string tableKey = query.FirstTable.TableKey;
            string fieldName = fieldRef;
            int dot = fieldRef.IndexOf('.');
            // A prefix is split off only when the reference is not bracketed and the prefix names
            // a table in the query; e.g. "Contact.Email" with a Contact table gives tableKey
            // "Contact" and fieldName "Email", while "[A.B]" stays whole on the first table.
            if (dot > 0 && fieldRef[0] != '[' && query.FindObjectTable(fieldRef.Substring(0, dot)) != null)
            {
                tableKey = fieldRef.Substring(0, dot);
                fieldName = fieldRef.Substring(dot + 1);
            }

            try
            {
                // Reuses a field the query already has, otherwise adds it; other exception types
                // propagate.
                return query.FindField(tableKey, fieldName) ?? query.AddField(tableKey, fieldName);
            }
            catch (Exception e) when (e is ObjectQueryFieldNotFoundException || e is ObjectQueryRelatedFieldException)
            {
                // not yet in the query's result set (a related field: its join is not yet in the query)
                return query.AddField(tableKey, fieldName);
            }
        }

        public static void AddFieldOrder(this ObjectQuery query, ObjectField field, OrderByDirection direction = OrderByDirection.Ascending)
        {
            query.AddOrderBy(r => r.of[field], direction, true);
        }

        public static void AddWhereCondition(this ObjectQuery query, string tableKey, string fieldRef, FieldStringComparisonKind kind, string value,
            bool splitValues, bool localizeFieldNames)
        {
            // Only In and NotIn use the split list; e.g. "a, b,,c" becomes a, b, c, while a null
            // value or splitValues false gives a one-element array holding value as is.
            string[] values = splitValues && value != null
                ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray()
                : new[] { value };

            switch (kind)
            {
                case FieldStringComparisonKind.Equal:
                    query.AddWhere(r => r.of[tableKey, fieldRef] == value, localizeFieldNames);
                    break;
                case FieldStringComparisonKind.NotEqual:
                    query.AddWhere(r => r.of[tableKey, fieldRef] != value, localizeFieldNames);
                    break;
                case FieldStringComparisonKind.In:
                    query.AddWhere(r => SQLFunctions.In(r.of[tableKey, fieldRef], values), localizeFieldNames);
                    break;
                case FieldStringComparisonKind.NotIn:
                    query.AddWhere(r => !SQLFunctions.In(r.of[tableKey, fieldRef], values), localizeFieldNames);
                    break;
                case FieldStringComparisonKind.StartsWith:
                    // The value is escaped first, so "50%" becomes "50[%]%" and matches only text
                    // starting with the literal 50%.
                    string startsWith = EscapeLike(value) + "%";
                    query.AddWhere(r => SQLFunctions.Like(r.of[tableKey, fieldRef], startsWith), localizeFieldNames);
                    break;
                case FieldStringComparisonKind.EndsWith:
                    string endsWith = "%" + EscapeLike(value);
                    query.AddWhere(r => SQLFunctions.Like(r.of[tableKey, fieldRef], endsWith), localizeFieldNames);
                    break;
                case FieldStringComparisonKind.Contains:
                    string contains = "%" + EscapeLike(value) + "%";
                    query.AddWhere(r => SQLFunctions.Like(r.of[tableKey, fieldRef], contains), localizeFieldNames);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("kind");
            }
        }

        public static void AddWhere(this ObjectQuery query, IExpressionMetaData where)
        {
            if (where == null)
            {
                return;
            }

            query.AddWhere(where.GetSQLExpression<bool>(new QueryFieldResolver(query.FirstTable.TableKey), null, query.SessionContext));
        }

        private static string EscapeLike(string value)
        {
            // Brackets are escaped first so the brackets added for % and _ are not escaped again;
            // null becomes empty, giving patterns like "%" that match any non-null text.
            return (value ?? string.Empty).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
    }
}
