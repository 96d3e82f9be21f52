/*
 * Builds the in-memory service dependency graph from subscription data. BuildGraph first checks
 * table metadata for the optional CI link field, and that flag selects which query expressions
 * resolve a subscription's supporting service. GenerateServiceNode then turns one query row into
 * graph state. It finds or creates the supporting (leaf) and consuming nodes in a shared list,
 * attaches the leaf's latest transaction once, and links the consumer to the leaf with the row's
 * allocation.
 */
using DataLayer;
using ServiceManager.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace SaaS.WebUI.src.CostItem
{
    public partial class ServiceGraphBuilder
    {
        private const string CILinkField = "CILink_RecID";
        /// <summary>
        /// The metadata check runs once per build and the result is passed on, so every expression
        /// in one build uses the same choice.
        /// </summary>
        public static List<ServiceNode> BuildGraph(ISessionContext sessionContext, IConnection connection)
        {
            return GetSubscriptionsWithTransactionsRollupAmount(sessionContext, connection, HasCILinkField(sessionContext));
        }

        /// <summary>
        /// Check field by name and do the expression based on availability
        /// In v23.2 Release IT QA we could have have binaries identical to EPP release binaries
        /// This check makes that EPP and IT rollup code is backward compatiable
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>bool</returns>
        private static bool HasCILinkField(ISessionContext sessionContext)
        {
            // Reads the subscription table's metadata; when none is found, the field is treated as
            // absent.
            var tableMetadata = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
                MakeTableRef("Bradalin_ITFM_Recurring_Service_Subscription"),
                sessionContext
            );
            if (tableMetadata != null)
            {
                // Field keys are compared ignoring case, so "cilink_recid" also counts.
                return tableMetadata.Fields.Any(field => field.Key.Equals(CILinkField, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }
        /// <summary>
        /// Table references in this code carry a trailing #, for example "ABC" becomes "ABC#".
        /// </summary>
        private static string MakeTableRef(string table)
        {
            return table + "#";
        }

        /// <summary>
        /// With the CI link field present, SupportingServiceLink_RecID is used when set and
        /// CILink_RecID otherwise, through Nvl; without it, only the supporting service link is
        /// read.
        /// </summary>
        private static Expression<Func<DataLayer.Record, DataValue>> SupportingServiceFieldExpression(ObjectTable table, bool isCILinkFieldAvailable)
        {
            if (isCILinkFieldAvailable)
            {
                return r => SQLFunctions.Nvl(r, r.of[table, "SupportingServiceLink_RecID"], r.of[table, CILinkField]);
            }
            else
            {
                return r => r.of[table, "SupportingServiceLink_RecID"];
            }
        }

        /// <summary>
        /// Keeps rows where the same resolved value is non-null; built from the same flag as
        /// SupportingServiceFieldExpression, the filter tests exactly the column that is selected.
        /// </summary>
        private static Expression<Func<DataLayer.Record, bool>> SupportingServiceFieldWhereClause(ObjectTable table, bool isCILinkFieldAvailable)
        {
            if (isCILinkFieldAvailable)
            {
                return r => SQLFunctions.Nvl(r, r.of[table, "SupportingServiceLink_RecID"], r.of[table, CILinkField]) != null;
            }
            else
            {
                return r => r.of[table, "SupportingServiceLink_RecID"] != null;
            }
        }

        /// <summary>
        /// Carries the computed query fields whose FieldAlias is used to read each column from a
        /// result Record.
        /// </summary>
        private class ServiceNodeExpressionsFields
        {
            internal ExpressionField leafServiceNameField { get; set; }
            internal ExpressionField consumedByServiceNameField { get; set; }
            internal ExpressionField allocationField { get; set; }
            internal ExpressionField transactionIdField { get; set; }
            internal ExpressionField createddatetime { get; set; }
            internal ExpressionField lastmoddatetimeField { get; set; }
            internal ExpressionField trasactionValueField { get; set; }
            internal ExpressionField costDriverField { get; set; }
        }
        private static void GenerateServiceNode(
            Record r,
            List<ServiceNode> serviceNodes,
            ObjectTable subscriptionTable,
            ServiceNodeExpressionsFields serviceNodeExpressionsFields,
            ExpressionField dependentlinkfield)
        {
            // The leaf is the supporting service named by dependentlinkfield; the consumer is the
            // subscription's own ServiceLink_RecID.
            string leafServiceId = (string)r.tf[dependentlinkfield.FieldAlias];
            string leafServiceName = (string)r.tf[serviceNodeExpressionsFields.leafServiceNameField.FieldAlias];
            string consumedByServiceId = (string)r.of[subscriptionTable, "ServiceLink_RecID"];
            string consumedByServiceName = (string)r.tf[serviceNodeExpressionsFields.consumedByServiceNameField.FieldAlias];

            // Nodes are found by linear search on ID, so the cost driver comes from the first row
            // that creates the leaf and later rows do not change it.
            var leafServiceNode = serviceNodes.FirstOrDefault(item => item.ID == leafServiceId);
            if (leafServiceNode == null)
            {
                leafServiceNode = new ServiceNode(leafServiceId, leafServiceName);
                leafServiceNode.AllocationCostDriverRecId = (string)r.tf[serviceNodeExpressionsFields.costDriverField.FieldAlias];
                serviceNodes.Add(leafServiceNode);
            }

            DateTime maxTransactionCreatedDateTime = (DateTime)r.tf[serviceNodeExpressionsFields.lastmoddatetimeField.FieldAlias];
            decimal? maxTransactionId = r.tf[serviceNodeExpressionsFields.transactionIdField.FieldAlias].GetValue() as decimal?;
            // A transaction is added only when the row has a real date, a transaction ID, and the
            // leaf holds none with the same date and ID. Example: leaf S consumed by P1 and P2
            // gives two rows with date D and ID 42; the first adds the transaction and the second
            // is skipped, so S is not counted twice.
            if (maxTransactionCreatedDateTime != DateTime.MinValue
                && maxTransactionId != null
                && !leafServiceNode.Transactions.Any(item => item.CreatedDateTime == maxTransactionCreatedDateTime
                                                                         && item.MaxTransactionId == maxTransactionId.Value))
            {
                // A null value becomes 0.
                decimal value = 0;
                if (r.tf[serviceNodeExpressionsFields.trasactionValueField.FieldAlias].GetValue() != null)
                {
                    value = r.tf[serviceNodeExpressionsFields.trasactionValueField.FieldAlias].FetchDecimal().Value;
                }
                decimal transactionId = 0;
                if (r.tf[serviceNodeExpressionsFields.transactionIdField.FieldAlias].GetValue() != null)
                {
                    transactionId = r.tf[serviceNodeExpressionsFields.transactionIdField.FieldAlias].FetchDecimal().Value;
                }
                var transaction = new TransactionEntry
                {
                    Value = value,
                    CreatedDateTime = (DateTime)r.tf[serviceNodeExpressionsFields.lastmoddatetimeField.FieldAlias],
                    MaxTransactionId = transactionId
                };
                leafServiceNode.AddTransaction(transaction);
            }

            var consumedByServiceNode = serviceNodes.FirstOrDefault(item => item.ID == consumedByServiceId);
            if (consumedByServiceNode == null)
            {
                consumedByServiceNode = new ServiceNode(consumedByServiceId, consumedByServiceName);
                serviceNodes.Add(consumedByServiceNode);
            }

            // One edge per consumer–leaf pair; if several rows link the same pair, the allocation
            // from the first is kept.
            if (!consumedByServiceNode.HasDependent(leafServiceNode))
            {
                consumedByServiceNode.AddDependent(leafServiceNode, (short)r.tf[serviceNodeExpressionsFields.allocationField.FieldAlias]);
            }
        }
    }
}
