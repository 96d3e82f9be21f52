/*
 * Holds a list of BudgetItemCostDef, created empty in the constructor so it is never null on a new
 * instance.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.src.CostItem.model
{
    public class BudgetItemSummaryDef
    {
        public List<BudgetItemCostDef> BudgetItemCostDefs { get; set; }

        public BudgetItemSummaryDef()
        {
            this.BudgetItemCostDefs = new List<BudgetItemCostDef>();
        }
    }
}
