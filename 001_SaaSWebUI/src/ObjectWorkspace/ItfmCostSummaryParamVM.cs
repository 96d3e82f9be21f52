/*
 * Plain data classes for cost summary grids: grid filter, group and sort settings, summary rows
 * with per-currency amounts, budget rows that add units and a price list item, and transaction
 * summary settings that map true, false and null values to display text.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.ObjectWorkspace
{
    public class ItfmCostSummaryParam
    {
        public string GridFilter { get; set; }
        public string GridGroupByField { get; set; }
        public string GridSortByField { get; set; }
        public string GridSortByFieldOrder { get; set; }
    }
    public class CurrencyValue
    {
        public string Currency { get; set; }
        public decimal Value { get; set; }
    }
    public class ItfmCostSummaryItem
    {
        public string DisplayText { get; set; }
        public decimal Value { get; set; }

        public bool IsHeading { get; set; }
        public string CostDriverRecId { get; set; }
        public bool IsCostDriverAssigned { get; set; }
        /// <summary>
        /// One amount per currency alongside the single Value; this stays null unless a caller sets
        /// it.
        /// </summary>
        public List<CurrencyValue> CurrencyAndValues { get; set; }
    }
    public class ItfmBudgetCostItem : ItfmCostSummaryItem
    {
        public decimal TotalUnits { get; set; }
        public string PriceListItemRecId { get; set; }
    }

    public class CostFieldTranslationSetting 
    {
        public string trueText { get; set; }
        public string falseText { get; set; }
        public string nullText { get; set; }
    }

    public class TransactionSummaryDef 
    {
        public string aggregateField { get; set; }
        public string filterField { get; set; }
        /// <summary>
        /// Maps each string key to the texts shown for true, false and null values.
        /// </summary>
        public Dictionary<string, CostFieldTranslationSetting> translationSettings { get; set; }
    }


}
