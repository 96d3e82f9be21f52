/*
 * Record bound to "FRS_PriceVariance#", the same table that TransactionRecord.PriceItemVariance
 * and RecurrenceRecord.PriceVariance link to. It repeats PriceItemRecord's flags, price and cost,
 * and adds region and comments. Its ParentLink carries no mapping attribute.
 */
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Financial
{
    [BusinessObject("FRS_PriceVariance#")]
    public class PriceVarianceRecord : BusinessObjectRecord
    {
        [ObjectFieldMap(NullValue = false)]
        public bool ReadOnly { get; set; }

        [ObjectFieldMap(NullValue = false)]
        public bool IsEnabled { get; set; }

        [BOField]
        public string Comments { get; set; }

        public LinkField ParentLink { get; set; }

        [BOField]
        public string Region { get; set; }

        [ObjectFieldMap(NullValue = 0)]
        public CurrencyField Price { get; set; }

        [ObjectFieldMap(NullValue = 0)]
        public CurrencyField Cost { get; set; }
    }
}
