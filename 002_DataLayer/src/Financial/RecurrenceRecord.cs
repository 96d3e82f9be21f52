/*
 * Record for the recurring subscription table "Frs_ITFM_Recurring_Service_Subscription#".
 * Transaction.Post builds one from each item whose recurrence type is not "None". The constructor
 * copies cost, price, links and text from that TransactionRecord. GetValues builds the field
 * dictionary from base values, explicit fields and mapped values. GetEntityTarget reads the target
 * table of the EntityLink field from metadata.
 */
using System.Collections.Generic;
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceDomain.Financial;

namespace DataLayer.Financial
{
    [BusinessObject("Frs_ITFM_Recurring_Service_Subscription#")]
    public class RecurrenceRecord : BusinessObjectRecord
    {
        [BOField]
        public bool ReadOnly { get; set; }

        [BOField]
        public string PriceItemDisplayName { get; set; }

        [ObjectLinkMap(FieldName = "ParentLink", ObjectRef = "*")]
        public LinkField Parent { get; set; }

        [ObjectLinkMap(FieldName = "ServiceAgreementLink", ObjectRef = "ServiceAgreement#", Tag = "ServiceAgreement")]
        public LinkField ServiceAgreement { get; set; }

        [ObjectLinkMap(FieldName = "EntityLink", ObjectRef = "Frs_CompositeContract_Entity#", Tag = "Entity")]
        public LinkField EntityLink { get; set; }

        [ObjectLinkMap(FieldName = "PriceItemLink")]
        public LinkField PriceItemLink { get; set; }

        public CurrencyField Cost { get; set; }

        public CurrencyField Price { get; set; }

        [ObjectLinkMap(FieldName = "PriceItemVarianceLink", ObjectRef = "FRS_PriceVariance#", Tag="PriceVariance")]
        public LinkField PriceVariance { get; set; }

        [ObjectLinkMap(FieldName = "ContactLink", ObjectRef = "Frs_CompositeContract_Contact#", Tag = "RecurrenceSubscription")]
        public LinkField Contact { get; set; }

        [BOField]
        public string RecurrenceType { get; set; }

        public ValidationField Status { get; set; }

        [ObjectLinkMap(FieldName = "ServiceLink", ObjectRef = "CI#Service", Tag = "RecurringServiceSubscription")]
        public LinkField Service { get; set; }

        [BOField]
        public string ServiceProvider { get; set; }

        [BOField]
        public string Type { get; set; }

        [BOField]
        public string Notes { get; set; }

        public RecurrenceRecord(TransactionRecord transactionItem, ISessionContext context)
        {
            // Stored as a plain string taken from the ValidationField's Value, or null when the
            // item has none.
            RecurrenceType = transactionItem.RecurrenceType?.Value;
            Cost = transactionItem.Cost;
            Price = transactionItem.Price;
            ServiceAgreement = transactionItem.ServiceAgreement;
            ServiceProvider = transactionItem.ServiceProvider;
            Service = transactionItem.Service;
            Type = transactionItem.Type;
            // Some names differ between the two records: PriceItemVariance becomes PriceVariance,
            // and DisplayText becomes PriceItemDisplayName.
            PriceVariance = transactionItem.PriceItemVariance;
            PriceItemDisplayName = transactionItem.DisplayText;
            Notes = transactionItem.Notes;

            // The contact link is set only when this table's EntityLink field has a link target
            // and the item carries a ContactId. EntityLink itself is not copied, and the metadata
            // is read on every construction.
            if (!string.IsNullOrEmpty(GetEntityTarget(context)) && !string.IsNullOrEmpty(transactionItem.ContactId))
            {
                Contact = new LinkField(transactionItem.ContactId);
            }
        }

        public Dictionary<string, object> GetValues(Dictionary<string, string> idMap = null)
        {
            // Dictionary.Add throws on a duplicate key, so "ReadOnly", "RecurrenceType" and
            // "PriceItemDisplayName" must not already be among the base values.
            Dictionary<string, object> values = base.GetValues();

            values.Add("ReadOnly", ReadOnly);
            values.Add("RecurrenceType", RecurrenceType);
            values.Add("PriceItemDisplayName", PriceItemDisplayName);

            // A null Notes is left out here, whereas TransactionRecord.GetValues always adds
            // Notes.
            if (Notes != null)
            {
                values.Add("Notes", Notes);
            }

            // Mapped values are added last, and idMap is passed through unchanged.
            this.GetMappedValues(values, idMap);

            return values;
        }

        public static string GetEntityTarget(ISessionContext sessionContext)
        {
            ITableMetaData recurrenceRecord = Meta.Readonly.Get<ITableMetaData>("Frs_ITFM_Recurring_Service_Subscription#", sessionContext);
            // Returns the EntityLink field's LinkTableRef, or null when that field has no link.
            return recurrenceRecord.Fields["EntityLink"].Link == null ?
                null :
                recurrenceRecord.Fields["EntityLink"].Link.LinkTableRef;
        }
    }
}
