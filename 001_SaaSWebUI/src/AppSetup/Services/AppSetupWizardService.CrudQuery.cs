/*
 * Assembles the ObjectQuery for one page of the app setup wizard grid for a table definition.
 * Search text, filters, the parent link and sort are added in that order onto the same query.
 * BuildPagingQuery then turns it into the window given by startRow and noOfRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.AppSetup.Services
{
    public partial class AppSetupWizardService
    {
        // Page of records of the wizard grid: selected fields, sort, "contains" filters, free/full-text search and
        // the parent record (child rows carry ParentLink_RecID).
        private DataLayer.PagingQuery CreateCrudBoQuery(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableDef,
            List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> fields, List<SortParams> sortFields, List<FilterParams> filterFields,
            int startRow, int noOfRows, string strQuery, string parentTableName, string parentRecordId, string relTag,
            DataLayer.IConnection connection, SessionContext sessionContext)
        {
            var tableRef = tableDef.TableRef;
            var q = new DataLayer.ObjectQuery(sessionContext) { Connection = connection };
            var tr = q.AddTable(tableRef);
            q.AddFields(tableRef, fields.Select(f => f.FieldName).ToArray());

            if (!string.IsNullOrEmpty(strQuery))
            {
                // Tables with a full-text index get a full-text query; all others fall back to
                // free-text matching.
                if (tr.Table.FullTextSearchIndex != null)
                {
                    DataLayer.SearchConditionParser.MakeFullTextQuery(strQuery, tableRef, sessionContext, String.Empty, q, q.FirstTable);
                }
                else
                {
                    DataLayer.SearchConditionParser.MakeFreeTextQuery(strQuery, tableRef, sessionContext, q, q.FirstTable);
                }
            }

            if (filterFields != null)
            {
                // Filters with an empty property or value are ignored. Each remaining filter adds
                // one Contains condition on its field.
                foreach (var filter in filterFields.Where(f => !string.IsNullOrEmpty(f.property) && !string.IsNullOrEmpty(f.value)))
                {
                    DataLayer.ObjectQueryFieldExtensions.AddWhereCondition(q, tableRef, filter.property,
                        MetaDataDefinition.FieldStringComparisonKind.Contains, filter.value, false, false);
                }
            }

            if (!string.IsNullOrEmpty(parentRecordId))
            {
                // Rows are limited to those whose ParentLink_RecID equals parentRecordId, and only
                // when an id is given.
                q.AddWhere(r => r.of[tableRef, "ParentLink_RecID"] == parentRecordId);
            }

            if (sortFields != null)
            {
                foreach (var sort in sortFields.Where(s => !string.IsNullOrEmpty(s.property)))
                {
                    // Only "DESC", in any letter case, sorts descending. Null or any other
                    // direction sorts ascending, and sorts are added in list order.
                    var direction = string.Equals(sort.direction, "DESC", StringComparison.OrdinalIgnoreCase)
                        ? MetaDataDefinition.OrderByDirection.Descending
                        : MetaDataDefinition.OrderByDirection.Ascending;
                    var field = sort.property;
                    q.AddOrderBy(r => r.of[tableRef, field], direction);
                }
            }

            return q.BuildPagingQuery(new DataLayer.PaginationStruct
            {
                PaginationRowBegin = startRow,
                PaginationNumberOfRows = noOfRows
            });
        }
    }
}
