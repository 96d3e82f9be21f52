/*
 * Declares PriceItemRecord, a record bound to "FRS_PriceItem#", and PriceListItem, a flat
 * serializable class. The table name is already in table reference form, so ToTableRef would leave
 * it unchanged. Attributes from DataLayer.Mapping mark most properties, but Type, RecurrenceType
 * and PrimaryItemLink carry none. PriceListItem keeps its record ids as strings and its cost and
 * price as CurrencyField.
 */
using System;
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Financial
{
    [BusinessObject("FRS_PriceItem#")]
    public class PriceItemRecord : BusinessObjectRecord
    {
        [ObjectFieldMap(NullValue = false)]
        public bool ReadOnly { get; set; }

        [ObjectFieldMap(NullValue = false)]
        public bool IsEnabled { get; set; }

        [BOField]
        public string ItemDisplayName { get; set; }

        [BOField]
        public string ItemDescription { get; set; }

        [BOField]
        public string ItemRevision { get; set; }

        [BOField]
        public string ItemName { get; set; }

        [BOField]
        public string Vendor { get; set; }

        public ValidationField Type { get; set; }

        public ValidationField RecurrenceType { get; set; }

        /// <summary>
        /// ParentLink carries ObjectLinkMap with no arguments, unlike the named links in
        /// TransactionRecord.
        /// </summary>
        [ObjectLinkMap]
        public LinkField ParentLink { get; set; }

        public LinkField PrimaryItemLink { get; set; }

        [ObjectFieldMap(NullValue = 0)]
        public CurrencyField Price { get; set; }

        [ObjectFieldMap(NullValue = 0)]
        public CurrencyField Cost { get; set; }
    }

    /// <summary>
    /// Unlike PriceItemRecord, this class has public fields and no mapping attributes. The price
    /// variance and recurrence type are held by string id.
    /// </summary>
    [Serializable]
    public class PriceListItem
    {
        public string strRecID;
        public string strPriceVarianceRecID;
        public string strName;
        public string strDisplayName;
        public string strDescription;
        public string strComments;
        public CurrencyField Cost;
        public CurrencyField Price;
        public string strCategory;
        public string strRecurrenceType;
        public string strRecurrenceTypeRecID;
        public string strRegion;
        public string strRevision;
    }
}
