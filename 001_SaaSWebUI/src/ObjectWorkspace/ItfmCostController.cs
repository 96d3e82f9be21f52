using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.src.CostItem;
using SaaS.WebUI.src.CostItem.model;

namespace SaaS.WebUI.ObjectWorkspace
{
    public static class ItfmCostController
    {
        private const string BudgetItemCostSummaryDefOption = "$Default$BudgetItemCostSummaryDef";

        public static string GetSummaryConfig(string layoutName, ISessionContext context)
        {
            ILayoutMetaData layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, context);
            if (layout == null)
            {
                return null;
            }
            return layout.Views.OfType<IFormViewMetaData>()
                .Select(v => v.TransactionsSummaryDef)
                .FirstOrDefault(def => !string.IsNullOrEmpty(def));
        }

        public static List<ItfmCostSummaryItem> GetCostItemSummary(string parentRecId, string layoutName, IDictionary<string, object> gridState, IDictionary<string, object> filterState, bool groupByCostDriver, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public static bool LinkCostDriver(string parentBOName, string parentRecId, string costDriverName, string relationshipKey, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public static bool AllowAggregateByCostDriver(string mainBusObName, ISessionContext context)
        {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(mainBusObName, context);
            return table != null && table.Fields.Keys.Any(name => name.IndexOf("CostDriver", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static string CreateTransactionFromPrice(DependentInfo dependentInfo, string priceId, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        // Rolls the costs of supporting services up into the services that consume them, by allocation percent;
        // a cycle of subscriptions is logged and nothing is rolled up.
        public static bool CalculateServiceRollup(ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                List<ServiceNode> nodes = ServiceGraphBuilder.BuildGraph(context, connection);
                var cycles = new StronglyConnectedComponentFinder().DetectCycle(nodes).Cycles().ToList();
                if (cycles.Any())
                {
                    CostItemRollupWriter.Log("EXCEPTION: Services subscribe to each other: " + string.Join("; ", cycles.Select(c => string.Join(", ", c.Cast<ServiceNode>().Select(n => n.Name)))), null, context, connection);
                    return false;
                }

                List<ServiceNode> roots = nodes.Where(n => !n.GetConsumers().Any()).ToList();
                foreach (ServiceNode root in roots)
                {
                    CostItemRollupProcessor.CalculateRollup(root);
                }

                return CostItemRollupWriter.SaveRollup(roots, context, connection);
            }
        }

        public static List<ItfmBudgetCostItem> GetBudgetCostItems(BudgetItemCostDef def, IDictionary<string, object> gridState, IDictionary<string, object> filterState, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public static BudgetItemSummaryDef GetBudgetItemCostSummaryDef(ISessionContext context)
        {
            string json;
            using (IConnection connection = new Connection(context))
            {
                json = UserOptionController.GetDefaultOption(connection, BudgetItemCostSummaryDefOption);
            }
            return string.IsNullOrEmpty(json) ? new BudgetItemSummaryDef() : json.JsonToObject<BudgetItemSummaryDef>();
        }

        public static bool SaveBudgetItemCostSummaryDef(string definition, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                UserOptionController.SaveDefaultOption(BudgetItemCostSummaryDefOption, definition, connection);
            }
            return true;
        }

        public static bool CreateBudgetItemFromCostItem(string budgetPlanId, ItfmBudgetCostItem costItem, DependentInfo dependentInfo, ISessionContext context)
        {
            throw new NotImplementedException();
        }
    }
}
