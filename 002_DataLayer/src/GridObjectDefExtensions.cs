/*
 * Extension helpers that resolve table metadata from grid metadata and build SQL text: bracketed
 * column references, and literals formatted by a field's data type.
 */
using System;
using System.Globalization;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static class GridObjectDefExtensions
    {
        /// <summary>
        /// gridSql is always set to the empty string, and tableRef is null when grid is null.
        /// </summary>
        public static void GetMainObjectDef(this IGridMetaData grid, ISessionContext context, out IObjectDef objectDef, out string tableRef, out string gridSql)
        {
            tableRef = grid?.TableRef;
            gridSql = string.Empty;
            // Metadata is looked up only for a non-empty tableRef; a result that is not an
            // IObjectDef also gives null.
            objectDef = string.IsNullOrEmpty(tableRef) ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, context) as IObjectDef;
        }

        public static IFieldMetaData GetField(this ITableMetaData table, string fieldName)
        {
            IFieldMetaData field;
            // A null table, missing Fields, an empty name or an unknown field all return null
            // rather than throwing.
            if (table == null || table.Fields == null || string.IsNullOrEmpty(fieldName) || !table.Fields.TryGetValue(fieldName, out field))
            {
                return null;
            }

            return field;
        }

        public static string GetColumnRef(this ObjectTable table, string fieldName)
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}].[{1}]", table.TableKey, fieldName);
        }

        public static string GetDatabaseValueString(this IFieldMetaData field, string value)
        {
            // A null value becomes NULL, whatever the data type.
            if (value == null)
            {
                return "NULL";
            }

            switch (field.DataType)
            {
                case DBDataType.Byte:
                case DBDataType.SmallInt:
                case DBDataType.Int:
                case DBDataType.BigInt:
                case DBDataType.Decimal:
                    decimal number;
                    // Integer and decimal types are parsed and re-emitted in invariant culture, so
                    // 1,234.50 becomes 1234.50; unparsable text throws FormatException.
                    if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                    {
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid number for field {1}.", value, field.FieldName));
                    }
                    return number.ToString(CultureInfo.InvariantCulture);
                case DBDataType.Boolean:
                    // Only text that parses as true, in any letter case, gives 1; text such as yes
                    // or 1 gives 0.
                    return bool.TryParse(value, out var flag) && flag ? "1" : "0";
                default:
                    // All other types become a Unicode literal with single quotes doubled: O'Brien
                    // gives N'O''Brien'.
                    return "N'" + value.Replace("'", "''") + "'";
            }
        }
    }
}
