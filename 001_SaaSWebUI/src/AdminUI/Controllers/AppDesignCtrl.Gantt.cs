/*
 * Provides lookup lists for configuring a Gantt chart. It answers whether a table fits as the
 * chart's main object and which fields fit a date, percent or number parameter. It also lists a
 * table's forms, main-object candidates, workspace data names, and a validation list's values with
 * colors. IsFitMainGanttObject and the type sets decide what fits. Results are arrays of strings,
 * mostly value and display-text pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using static DataLayer.QuerySyntax;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AppDesignCtrl
    {
        private const string WorkspaceDataTable = "Bradalin_data_workspace";

        public static bool IsGanttChartAvailable(string tableRef, ISessionContext context)
        {
            if (string.IsNullOrWhiteSpace(tableRef))
            {
                return false;
            }

            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            // An unknown table ref returns false.
            return table != null && IsFitMainGanttObject(context, table);
        }

        public static IEnumerable<string[]> GetGanttChartConfigParamValues(string tableRef, string paramName, ISessionContext context)
        {
            var result = new List<string[]>();
            if (string.IsNullOrWhiteSpace(tableRef) || string.IsNullOrWhiteSpace(paramName))
            {
                return result;
            }

            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            if (table == null)
            {
                return result;
            }

            foreach (var field in table.Fields.Values)
            {
                // System fields are excluded for every parameter name.
                if (field.System)
                {
                    continue;
                }

                bool fits;
                if (paramName.Equals("datetime", StringComparison.OrdinalIgnoreCase))
                {
                    // For "datetime", date types fit except the CreatedDateTime and
                    // LastModDateTime fields. Computed fields are allowed here.
                    fits = dateTimeTypes.Contains(field.DataType) && field.FieldName != "CreatedDateTime" && field.FieldName != "LastModDateTime";
                }
                else if (paramName.Equals("percent", StringComparison.OrdinalIgnoreCase))
                {
                    // Computed fields are excluded for "percent" and "number".
                    fits = field.FieldType != FieldType.Computed && percentTypes.Contains(field.DataType);
                }
                else if (paramName.Equals("number", StringComparison.OrdinalIgnoreCase))
                {
                    fits = field.FieldType != FieldType.Computed && numberTypes.Contains(field.DataType);
                }
                else
                {
                    // Any other parameter name lets every non-system field fit.
                    fits = true;
                }

                if (fits)
                {
                    result.Add(new[] { field.FieldName, string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName });
                }
            }

            // Sorted case-insensitively by display text, which falls back to the field name. A
            // field "b" with no display name and a field "a" shown as "Zeta" give ["b","b"] before
            // ["a","Zeta"].
            return result.OrderBy(f => f[1], StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static IEnumerable<string[]> GetFromsList(ISessionContext context, string name, string tableRef)
        {
            // The name is a case-insensitive prefix filter, and empty or whitespace lists all
            // forms of the table. TableRef must match exactly, and each entry repeats the form
            // name as both value and text.
            return Meta.Readonly.GetAllBrief<IFormMetaDataBreif>(context)
                .Where(form => form.TableRef == tableRef
                    && (string.IsNullOrWhiteSpace(name) || form.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(form => form.Name)
                .Select(form => new[] { form.Name, form.Name })
                .ToList();
        }

        public static IEnumerable<string[]> GetGanttMainObjectList(ISessionContext context, string name)
        {
            var result = new List<string[]>();
            // The prefix may match either the display name or the designer name. Each candidate's
            // full metadata is loaded to test whether it fits.
            foreach (var brief in Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context)
                .Where(table => !table.System && (string.IsNullOrWhiteSpace(name)
                    || table.DisplayName.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                    || table.DesignerName.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(table => table.DesignerName))
            {
                var table = Meta.Readonly.Get<ITableMetaData>(brief.TableRef, context);
                if (table != null && IsFitMainGanttObject(context, table))
                {
                    result.Add(new[] { brief.TableRef, brief.DesignerName });
                }
            }

            return result;
        }

        public static IEnumerable<string[]> GetWorkspaceDataNames(ISessionContext context, string name)
        {
            var result = new List<string[]>();
            using (var connection = new Connection(context))
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(new Table(WorkspaceDataTable, "w"));
                query.AddFields("w.RecId", "w.Name");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Appending "%" makes Like a prefix match. Any '%' or '_' inside the name also
                    // acts as a LIKE wildcard.
                    query.AddWhere(r => SQLFunctions.Like(r.tf["w.Name"], (DataValue)(name + "%")));
                }
                query.AddOrderBy(r => r.tf["w.Name"]);
                foreach (var record in query)
                {
                    result.Add(new[] { (string)record.tf["w.RecId"], (string)record.tf["w.Name"] });
                }
            }

            return result;
        }

        public static IEnumerable<string[]> GetValidationListValueWithColors(ISessionContext context, string tableRef, string validationFieldRef)
        {
            var result = new List<string[]>();
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            // Returns an empty list when the table, the field ref or its validated-field entry is
            // missing.
            if (table?.ValidatedFields == null || string.IsNullOrEmpty(validationFieldRef) || !table.ValidatedFields.ContainsKey(validationFieldRef))
            {
                return result;
            }

            var list = Meta.Readonly.Get<IValidationListDefinition>(table.ValidatedFields[validationFieldRef].ValidatorRef, context);
            if (list == null || list.StoreValue == null)
            {
                return result;
            }

            var listTable = Meta.Readonly.Get<ITableMetaData>(list.TableRef, context);
            var storeField = list.StoreValue.FieldRef;
            // The display field defaults to the store field when the list has no display value.
            var displayField = list.DisplayValue != null ? list.DisplayValue.FieldRef : storeField;
            // The third entry holds a color only if the list's table has a field named "Color";
            // otherwise it is empty.
            var hasColor = listTable != null && listTable.Fields.ContainsKey("Color");

            // the list's own rows: its object (by table ref) under the list's conditions
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                ObjectTable v = query.AddTable(list.TableRef);
                query.AddFields(v.TableKey, storeField, displayField);
                if (hasColor)
                {
                    query.AddField(v.TableKey, "Color");
                }
                // The list's own search conditions filter its rows, and null conditions become an
                // empty list.
                DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(context, query, v, list.Query?.Cast<SearchCondition>().ToList() ?? new List<SearchCondition>(), list.TableRef, null);
                query.AddOrderBy(r => r.of[v.TableKey, displayField]);
                foreach (var record in query)
                {
                    // Each entry is [stored value, displayed value, color], ordered by the
                    // displayed value.
                    result.Add(new[]
                    {
                        record.of[v.TableKey, storeField].FetchString(),
                        record.of[v.TableKey, displayField].FetchString(),
                        hasColor ? record.of[v.TableKey, "Color"].FetchString() : string.Empty
                    });
                }
            }

            return result;
        }
    }
}
