/*
 * Runs a paged query over one table and maps every record through a caller callback. The query
 * runs on a connection opened with a session context built from the current HTTP context. The
 * caller's customization is applied first, followed by the parent filter, the raw where text and
 * the sort. Records the callback maps to null are dropped, so data can hold fewer than limit items
 * while total still counts every matching row.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.DSMConfig.services
{
    public partial class DSMConfigService
    {
        private QueryResult DoQuery(string tableName, string[] fields, Action<DataLayer.Query> customizeQuery, Func<DataLayer.Record, object> processRecord,
            int start, int limit, string sortField, string sortDirection, string parentRecId, string whereText)
        {
            // The connection stays open only while the page is read, so processRecord must finish
            // its work inside this call.
            using (var cnn = new DataLayer.Connection(new SessionContext(httpContextCore)))
            {
                var query = BuildQuery(tableName, fields, q =>
                {
                    customizeQuery(q);
                    if (!string.IsNullOrEmpty(parentRecId))
                    {
                        // The parent id goes in as a query parameter, while whereText on the next
                        // branch goes in as raw query text.
                        q.AddWhere(GetQFN(DSMConst.ParentLink_RecID) + "=" + DataLayer.Command.CreateQueryParameter(parentRecId));
                    }
                    if (!string.IsNullOrWhiteSpace(whereText))
                    {
                        q.AddWhere(whereText);
                    }
                    if (!string.IsNullOrEmpty(sortField))
                    {
                        // Any direction other than "DESC" (in any case), including null, sorts
                        // ascending.
                        var direction = string.Equals(sortDirection, "DESC", StringComparison.OrdinalIgnoreCase)
                            ? MetaDataDefinition.OrderByDirection.Descending
                            : MetaDataDefinition.OrderByDirection.Ascending;
                        // A field containing a dot is taken as already qualified; any other field
                        // is qualified by GetQFN.
                        var queryFN = sortField.Contains(".") ? sortField : GetQFN(sortField);
                        q.AddOrderBy(r => r.tf[queryFN], direction);
                    }
                }, cnn);

                var pagingQuery = new DataLayer.PagingQuery(query, start, limit);
                // Total is the paging query's full row count, not the number of items mapped on
                // this page.
                var result = new QueryResult { total = pagingQuery.TotalRows, success = true, data = new List<object>() };
                foreach (Record record in pagingQuery)
                {
                    var item = processRecord(record);
                    if (item != null)
                    {
                        result.data.Add(item);
                    }
                }
                return result;
            }
        }
    }
}
