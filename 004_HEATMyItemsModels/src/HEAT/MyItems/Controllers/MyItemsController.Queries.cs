/*
 * Query helpers for MyItemsController that read the saved last search, limit a query to the
 * supported item types, sort it, and load an approval status or an approval record. The lookups
 * each open their own Connection and dispose of it before returning. The filter and sort helpers
 * only add clauses to a query that the caller owns.
 */
using System;
using System.Linq;
using DataLayer;
using DataLayer.Mapping;
using HEAT.MyItems.Models.Approval;
using MetaDataDefinition;

namespace HEAT.MyItems.Controllers
{
    public partial class MyItemsController
    {
        /// <summary>
        /// Sort field used when no field is requested, always descending and always on the my-item
        /// table.
        /// </summary>
        private const string DefaultOrderByField = "LastModDateTime";

        private static string GetLastSearch(ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                return UserOptionController.GetDefaultOption(connection, LastSearchKey);
            }
        }

        private static void AddAllSupportedTypesCondition(ISessionContext context, ObjectQuery query)
        {
            // The supported types are taken into an array before the lambda, so the query is given
            // a fixed list.
            var types = GetAllSupportedTypes(context).ToArray();
            var table = query.FirstTable;
            // A row matches when either its first or its second parent category is in that list.
            query.AddWhere(r => SQLFunctions.In(r.of[table, "ParentLink_Category"], types)
                             || SQLFunctions.In(r.of[table, "SecondParentLink_Category"], types), false);
        }

        private static void AddOrderByFilter(ObjectQuery query, string orderByField, string orderDir, string myItemTableKey,
            string serviceReqTableKey, string incidentTableKey, string[] myItemFields)
        {
            // Only "desc", in any case, gives descending; null, "asc" or any other text gives
            // ascending.
            var direction = string.Equals(orderDir, "desc", StringComparison.OrdinalIgnoreCase)
                ? OrderByDirection.Descending
                : OrderByDirection.Ascending;

            // With no field, the requested direction is ignored.
            if (string.IsNullOrEmpty(orderByField))
            {
                query.AddOrderBy(r => r.of[myItemTableKey, DefaultOrderByField], OrderByDirection.Descending);
                return;
            }

            string tableKey;
            // The field picks the table: a field in myItemFields (ignoring case) sorts on the
            // my-item table, "Symptom" on the incident table, and any other field on the service
            // request table; so "symptom" outside myItemFields goes to incidentTableKey and
            // "Subject" to serviceReqTableKey.
            if (myItemFields != null && myItemFields.Contains(orderByField, StringComparer.OrdinalIgnoreCase))
            {
                tableKey = myItemTableKey;
            }
            else if (string.Equals(orderByField, "Symptom", StringComparison.OrdinalIgnoreCase))
            {
                tableKey = incidentTableKey;
            }
            else
            {
                tableKey = serviceReqTableKey;
            }

            query.AddOrderBy(r => r.of[tableKey, orderByField], direction);
        }

        private static ApprovalStatus GetStatusRecordByName(ISessionContext context, string statusName)
        {
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                var table = BusinessObject.FillObjectQuery<ApprovalStatus>(query);
                query.AddWhere(r => r.of[table, "VoteStatus"] == statusName, false);
                // Only the first matching row is returned, and null when no status has that
                // VoteStatus.
                return query.Select(r =>
                {
                    var status = BusinessObject.Fetch<ApprovalStatus>(r, table.TableKey, context, true, "RecId");
                    status.OriginalName = r.original_of[table, "VoteStatus"].GetString();
                    return status;
                }).FirstOrDefault();
            }
        }

        private static ApprovalData GetApprovalData(string approvalId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                var table = BusinessObject.FillObjectQuery<ApprovalData>(query);
                query.AddWhere(r => r.of[table, "RecId"] == approvalId, false);
                var approval = query.Select(r => BusinessObject.Fetch<ApprovalData>(r, table.TableKey, context, true, "RecId")).FirstOrDefault();
                // Unlike the status lookup, a missing approval throws instead of returning null.
                if (approval == null)
                {
                    throw new InvalidOperationException("Approval record was not found: " + approvalId);
                }

                return approval;
            }
        }
    }
}
