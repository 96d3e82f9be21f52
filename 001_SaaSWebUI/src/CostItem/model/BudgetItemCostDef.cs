/*
 * Plain settable string properties naming a table, a business object, a grid, aggregate functions
 * and fields. There is no logic here, every property starts null, and BudgetItemSummaryDef holds a
 * list of them.
 */
namespace SaaS.WebUI.src.CostItem.model
{
    public class BudgetItemCostDef
    {
        public string TableRef { get; set; }
        public string BusinessObjectName { get; set; }
        public string BusinessObjectDisplayName { get; set; }
        public string GridName { get; set; }
        public string CostAggregateFunction { get; set; }
        public string CostAggregateBy { get; set; }
        public string UnitsAggregateFunciton { get; set; }
        public string UnitsAggregateBy { get; set; }
        public string GroupBy { get; set; }
        public string NameField { get; set; }
        public string CostDriverField { get; set; }
        public string PriceItemField { get; set; }
        public string FilterField { get; set; }
    }
}
