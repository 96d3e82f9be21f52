/*
 * Record for "Frs_ITFM_Transaction#". It serves both as the master row and as each item row, with
 * an item's MasterTransaction link pointing back at its master. GetValues writes the explicit
 * fields, then the mapped ones. ContactId and PrimaryObjectLink are filled or read by Transaction
 * and RecurrenceRecord. GetEntityTarget reports the target table of this table's EntityLink field.
 */
using System.Collections.Generic;
using DataLayer.Extensions;
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceDomain.Financial;

namespace DataLayer.Financial
{
    [BusinessObject("Frs_ITFM_Transaction#")]
    public class TransactionRecord : BusinessObjectRecord
    {
        [BOField]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Uses the Transaction constant, which names the same table as this record's
        /// BusinessObject attribute, so an item links to a row of its own table.
        /// </summary>
        [ObjectLinkMap(FieldName = "MasterTransactionLink", ObjectRef = Transaction.TransactionBORef, Tag = "MasterTransaction")]
        public LinkField MasterTransaction { get; set; }

        [ObjectLinkMap(FieldName = "ParentLink", ObjectRef = "*")]
        public LinkField Parent { get; set; }

        /// <summary>
        /// 0 for the master and 1, 2 and so on for items, in the order they were added.
        /// </summary>
        [BOField]
        public long TransactionSeq { get; set; }

        /// <summary>
        /// Shared by the master and all its items, and drawn from the counter in Transaction.Reset.
        /// </summary>
        [BOField]
        public long TransactionID { get; set; }

        [BOField]
        public string DisplayText { get; set; }

        [BOField]
        public bool IsBillable { get; set; }

        [ObjectLinkMap(FieldName = "ServiceAgreementLink", ObjectRef = "ServiceAgreement#", Tag = "ServiceAgreement")]
        public LinkField ServiceAgreement { get; set; }

        [ObjectLinkMap(FieldName = "EntityLink", ObjectRef = "Frs_CompositeContract_Entity#", Tag = "Entity")]
        public LinkField EntityLink { get; set; }

        [ObjectLinkMap(FieldName = "PriceItemLink", ObjectRef = "FRS_PriceItem#", Tag = "PriceItem")]
        public LinkField PriceItemLink { get; set; }

        public CurrencyField Cost { get; set; }

        public CurrencyField UnitCost { get; set; }

        public CurrencyField Price { get; set; }

        [ObjectLinkMap(FieldName = "PriceItemVarianceLink", ObjectRef = "FRS_PriceVariance#", Tag = "PriceVariance")]
        public LinkField PriceItemVariance { get; set; }

        [ObjectLinkMap(FieldName = "SourceAccountLink")]
        public LinkField SourceAccount { get; set; }

        /// <summary>
        /// Transaction.Post sends an item to the subscription table when this field's Value is set
        /// and is not "None".
        /// </summary>
        public ValidationField RecurrenceType { get; set; }

        public ValidationField Vendor { get; set; }

        [ObjectLinkMap(FieldName = "ServiceLink", ObjectRef = "CI#Service", Tag = "Transaction")]
        public LinkField Service { get; set; }

        [BOField]
        public string ServiceProvider { get; set; }

        [BOField]
        public string Type { get; set; }

        [BOField]
        public string Notes { get; set; }

        /// <summary>
        /// Filled by Transaction.Post from the master's parent. It carries no mapping attribute.
        /// </summary>
        public LinkField PrimaryObjectLink { get; set; }

        #region Extra Quantity Properties

        /// <summary>
        /// Turned into the subscription's Contact link only when that table's EntityLink has a link
        /// target. GetValues does not write it.
        /// </summary>
        public string ContactId { get; set; }

        /// <summary>
        /// Always written by GetValues, so an unset Quantity is stored as 0.
        /// </summary>
        public decimal Quantity { get; set; }
        #endregion

        public Dictionary<string, object> GetValues(Dictionary<string, string> idMap = null)
        {
            Dictionary<string, object> values = base.GetValues();
            
            values.Add("ReadOnly", ReadOnly);
            values.Add("TransactionSeq", TransactionSeq);
            values.Add("TransactionID", TransactionID);
            // A null DisplayText is stored as an empty string, while Notes is added even when
            // null.
            values.Add("DisplayText", DisplayText ?? string.Empty);
            values.Add("Notes", Notes);
            values.Add("IsBillable", IsBillable);
            values.Add("Quantity", Quantity);

            // Mapped link and field values come last, with idMap passed through unchanged.
            this.GetMappedValues(values, idMap);

            return values;
        }

        public static string GetEntityTarget(ISessionContext sessionContext)
        {
            ITableMetaData transactionRecord = Meta.Readonly.Get<ITableMetaData>("Frs_ITFM_Transaction#", sessionContext);
            // Returns the EntityLink field's LinkTableRef, or null when that field has no link.
            return transactionRecord.Fields["EntityLink"].Link == null ?
                null :
                transactionRecord.Fields["EntityLink"].Link.LinkTableRef;
        }
    }
}
