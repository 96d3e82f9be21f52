/*
 * Serves the cost screens of records. It summarises a record's cost items, summarises budget cost
 * items from a configurable definition, and links a cost driver to a record. It also creates a
 * cost item from a price list item, creates a budget item from a summarised cost item, and rolls
 * service costs up through the services that consume them. Reads go through ObjectQuery on a
 * short-lived connection. Writes go through ObjectTransaction and turn any save errors into a
 * SaaSException after the transaction ends. Summary definitions come as JSON, either from a
 * layout's form views or from a default user option, and fall back to empty definitions when
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Financial;
using DataLayer.Mapping;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.src.CostItem;
using SaaS.WebUI.src.CostItem.model;

namespace SaaS.WebUI.ObjectWorkspace
{
    public static class ItfmCostController
    {
        /// <summary>
        /// Key of the default user option that holds the budget item summary definition as JSON.
        /// </summary>
        private const string BudgetItemCostSummaryDefOption = "$Default$BudgetItemCostSummaryDef";
        /// <summary>
        /// Table refs end in '#'. Writers trim it to store the category, e.g.
        /// "Frs_ITFM_CostDriver".
        /// </summary>
        private const string CostDriverTable = "Frs_ITFM_CostDriver#";
        private const string BudgetPlanTable = "Frs_ITFM_BudgetPlan#";
        private const string BudgetItemTable = "Frs_ITFM_BudgetItem#";

        /// <summary>
        /// Returns the first non-empty TransactionsSummaryDef among the layout's form views. It
        /// returns null when the layout is missing or no form view has one.
        /// </summary>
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

        // The cost items (transactions) of a record, summed by the layout's aggregate field (or by cost driver), after
        // a total heading; true/false/empty values show the layout's texts for them.
        public static List<ItfmCostSummaryItem> GetCostItemSummary(string parentRecId, string layoutName, IDictionary<string, object> gridState, IDictionary<string, object> filterState, bool groupByCostDriver, ISessionContext context)
        {
            // A missing config gives a default TransactionSummaryDef, so the fallbacks below still
            // apply.
            string config = GetSummaryConfig(layoutName, context);
            TransactionSummaryDef def = string.IsNullOrEmpty(config) ? new TransactionSummaryDef() : config.JsonToObject<TransactionSummaryDef>();
            // The ?? binds tighter than ?:. Grouping by cost driver therefore always uses the
            // driver link, and otherwise the layout's field or DisplayText.
            string aggregateField = groupByCostDriver ? CostItemFields.CostDriverLink_RecID : def.aggregateField ?? CostItemFields.DisplayText;
            // A null filter value means no filter clause is added.
            string filterValue = FilterValue(filterState, def.filterField);

            var rows = new List<Tuple<string, decimal, string>>();
            using (IConnection connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                ObjectTable t = query.AddTable(DataLayer.Financial.Transaction.TransactionBORef);
                query.AddFields(t.TableKey, aggregateField, CostItemFields.Cost, CostItemFields.CostDriverLink_RecID);
                query.AddWhere(r => r.of[t, CostItemFields.ParentLink] == parentRecId);
                if (filterValue != null)
                {
                    string filterField = def.filterField;
                    query.AddWhere(r => r.of[t, filterField] == filterValue);
                }

                foreach (Record r in query)
                {
                    // Each row keeps its display text, its cost (a null cost counts as 0) and its
                    // cost driver id, ready for grouping.
                    rows.Add(Tuple.Create(SummaryText(r.of[t, aggregateField].IsNull() ? null : r.of[t, aggregateField].GetValue(), aggregateField, def),
                        r.of[t, CostItemFields.Cost].FetchDecimal() ?? 0m,
                        r.of[t, CostItemFields.CostDriverLink_RecID].FetchString()));
                }
            }

            // The heading row totals every row, so it equals the sum of all group values below it.
            var result = new List<ItfmCostSummaryItem>
            {
                new ItfmCostSummaryItem { DisplayText = S._S("Total"), Value = rows.Sum(r => r.Item2), IsHeading = true }
            };
            // Groups use case-sensitive keys but sort case-insensitively. Rows (Labor,100,d1),
            // (Labor,50,none) and (Travel,20,none) give Total 170, then Labor 150 with driver d1
            // and IsCostDriverAssigned false, then Travel 20 with no driver.
            result.AddRange(rows.GroupBy(r => r.Item1).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => new ItfmCostSummaryItem
            {
                DisplayText = g.Key,
                Value = g.Sum(r => r.Item2),
                CostDriverRecId = g.Select(r => r.Item3).FirstOrDefault(id => !string.IsNullOrEmpty(id)),
                IsCostDriverAssigned = g.All(r => !string.IsNullOrEmpty(r.Item3))
            }));
            return result;
        }

        // Links the cost driver of that name to the record through its link field (relationshipKey, by default CostDriverLink).
        public static bool LinkCostDriver(string parentBOName, string parentRecId, string costDriverName, string relationshipKey, ISessionContext context)
        {
            // The link is written as two fields, e.g. CostDriverLink_RecID and
            // CostDriverLink_Category.
            string linkField = string.IsNullOrEmpty(relationshipKey) ? "CostDriverLink" : relationshipKey;
            using (IConnection connection = new Connection(context))
            {
                // Top = 1 keeps only the first driver of that name if several share it.
                var query = new ObjectQuery(context) { Connection = connection, Top = 1 };
                ObjectTable t = query.AddTable(CostDriverTable);
                query.AddFields(t.TableKey, "RecId");
                query.AddWhere(r => r.of[t, "Name"] == costDriverName);
                string driverId = query.Select(r => r.of[t, "RecId"].GetString()).FirstOrDefault();
                // An unknown driver name returns false without writing anything. A failed save
                // throws instead.
                if (driverId == null)
                {
                    return false;
                }

                var errors = new SaveResponseErrors();
                // The transaction runs on the same connection as the lookup.
                using (var transaction = new ObjectTransaction(context, connection))
                {
                    transaction.AddUpdate(parentBOName, parentRecId, new Dictionary<string, object>
                    {
                        { linkField + "_RecID", driverId },
                        { linkField + "_Category", CostDriverTable.TrimEnd('#') }
                    }, errors);
                    transaction.ExecuteAndCommit(errors, new ExecuteAction());
                }

                if (errors.HasErrors())
                {
                    throw new SaaSException(errors.GetMessageText());
                }
            }

            return true;
        }

        /// <summary>
        /// True when the table has any field whose name contains "CostDriver", ignoring case. An
        /// unknown table gives false.
        /// </summary>
        public static bool AllowAggregateByCostDriver(string mainBusObName, ISessionContext context)
        {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(mainBusObName, context);
            return table != null && table.Fields.Keys.Any(name => name.IndexOf("CostDriver", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A cost item of the record made from a price list item: one unit at the item's cost and price.
        public static string CreateTransactionFromPrice(DependentInfo dependentInfo, string priceId, ISessionContext context)
        {
            if (dependentInfo == null || string.IsNullOrEmpty(dependentInfo.MasterObjectId))
            {
                throw new ArgumentException(S._S("The cost item needs the record it belongs to."));
            }

            // The price item's name, description, cost, price and recurrence type fill the new
            // cost item.
            PriceListItem price = PriceController.GetPriceListItemById(context, null, priceId, false);
            // the record's link to its cost items, by the tag given or else by the record's relationship to them
            string tag = string.IsNullOrEmpty(dependentInfo.RelationshipTag)
                ? Meta.Readonly.Get<ITableMetaData>(dependentInfo.MasterObjectTableRef, context)?.FindRelationship(context, DataLayer.Financial.Transaction.TransactionBORef)?.Tag ?? string.Empty
                : dependentInfo.RelationshipTag;
            using (var objectTransaction = new ObjectTransaction(context))
            {
                var transaction = DataLayer.Financial.Transaction.Create(objectTransaction);
                transaction.SetMasterParentRecord(dependentInfo.MasterObjectId, dependentInfo.MasterObjectTableRef, tag);
                TransactionRecord item = transaction.AddItem(dependentInfo.MasterObjectId, dependentInfo.MasterObjectTableRef, tag);
                item.DisplayText = price.strDisplayName ?? price.strName;
                item.Notes = price.strDescription;
                item.PriceItemLink = new LinkField(price.strRecID, "BRADALIN_PriceItem#", string.Empty);
                // Quantity is 1, so the unit cost and the total cost are both the item's cost.
                item.Quantity = 1;
                item.UnitCost = price.Cost;
                item.Cost = price.Cost;
                item.Price = price.Price;
                if (!string.IsNullOrEmpty(price.strRecurrenceType))
                {
                    item.RecurrenceType = new ValidationField(price.strRecurrenceType, price.strRecurrenceTypeRecID);
                }

                // Execute runs only when Post reports no errors. Any errors from either step throw
                // before Commit, so nothing is committed.
                SaveResponseErrors errors = transaction.Post();
                if (!errors.HasErrors())
                {
                    errors = transaction.Execute().errors;
                }

                if (errors.HasErrors())
                {
                    throw new SaaSException(errors.GetMessageText());
                }

                objectTransaction.Commit();
                // Returns the RecId of the created cost item.
                return item.RecId;
            }
        }

        // Rolls the costs of supporting services up into the services that consume them, by allocation percent;
        // a cycle of subscriptions is logged and nothing is rolled up.
        public static bool CalculateServiceRollup(ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                List<ServiceNode> nodes = ServiceGraphBuilder.BuildGraph(context, connection);
                // Strongly connected components of the service graph expose subscription cycles.
                // If any cycle is found, nothing is calculated or saved and the method returns
                // false.
                var cycles = new StronglyConnectedComponentFinder().DetectCycle(nodes).Cycles().ToList();
                if (cycles.Any())
                {
                    // Each cycle is logged as its service names joined by commas, with cycles
                    // separated by semicolons.
                    CostItemRollupWriter.Log("EXCEPTION: Services subscribe to each other: " + string.Join("; ", cycles.Select(c => string.Join(", ", c.Cast<ServiceNode>().Select(n => n.Name)))), null, context, connection);
                    return false;
                }

                // Roots are services that no other service consumes. The rollup is calculated from
                // each root, and the roots are then saved in one call whose result is returned.
                List<ServiceNode> roots = nodes.Where(n => !n.GetConsumers().Any()).ToList();
                foreach (ServiceNode root in roots)
                {
                    CostItemRollupProcessor.CalculateRollup(root);
                }

                return CostItemRollupWriter.SaveRollup(roots, context, connection);
            }
        }

        // The records of the definition's business object, grouped (by GroupBy, else by name) with their cost and units
        // aggregated as the definition says (sum, avg, min, max, count).
        public static List<ItfmBudgetCostItem> GetBudgetCostItems(BudgetItemCostDef def, IDictionary<string, object> gridState, IDictionary<string, object> filterState, ISessionContext context)
        {
            if (def == null || string.IsNullOrEmpty(def.TableRef))
            {
                throw new ArgumentException(S._S("The budget cost definition names no business object."));
            }

            // Rows are grouped by GroupBy, or by the name field when GroupBy is empty.
            string groupBy = string.IsNullOrEmpty(def.GroupBy) ? def.NameField : def.GroupBy;
            // Only named fields are queried, once each, and the same list becomes the keys of
            // every row dictionary.
            var fields = new[] { groupBy, def.CostAggregateBy, def.UnitsAggregateBy, def.CostDriverField, def.PriceItemField }.Where(f => !string.IsNullOrEmpty(f)).Distinct().ToArray();
            string filterValue = FilterValue(filterState, def.FilterField);
            var rows = new List<Dictionary<string, object>>();
            using (IConnection connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                ObjectTable t = query.AddTable(def.TableRef);
                query.AddFields(t.TableKey, fields);
                if (filterValue != null)
                {
                    string filterField = def.FilterField;
                    query.AddWhere(r => r.of[t, filterField] == filterValue);
                }

                foreach (Record r in query)
                {
                    // Row dictionaries ignore key case, so a definition may name a field in any
                    // case.
                    rows.Add(fields.ToDictionary(f => f, f => r.of[t, f].IsNull() ? null : r.of[t, f].GetValue(), StringComparer.OrdinalIgnoreCase));
                }
            }

            // A null group value becomes an empty-string key, so rows with no value form one
            // group. Groups come back sorted by key, ignoring case.
            return rows.GroupBy(r => Convert.ToString(groupBy == null ? null : r[groupBy]) ?? string.Empty)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ItfmBudgetCostItem
                {
                    DisplayText = g.Key,
                    Value = Aggregate(def.CostAggregateFunction, g.Select(r => def.CostAggregateBy == null ? null : r[def.CostAggregateBy])),
                    TotalUnits = Aggregate(def.UnitsAggregateFunciton, g.Select(r => def.UnitsAggregateBy == null ? null : r[def.UnitsAggregateBy])),
                    CostDriverRecId = def.CostDriverField == null ? null : g.Select(r => Convert.ToString(r[def.CostDriverField])).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                    IsCostDriverAssigned = def.CostDriverField != null && g.All(r => r[def.CostDriverField] != null),
                    PriceListItemRecId = def.PriceItemField == null ? null : g.Select(r => Convert.ToString(r[def.PriceItemField])).FirstOrDefault(v => !string.IsNullOrEmpty(v))
                }).ToList();
        }

        /// <summary>
        /// An unset option yields an empty definition rather than null.
        /// </summary>
        public static BudgetItemSummaryDef GetBudgetItemCostSummaryDef(ISessionContext context)
        {
            string json;
            using (IConnection connection = new Connection(context))
            {
                json = UserOptionController.GetDefaultOption(connection, BudgetItemCostSummaryDefOption);
            }
            return string.IsNullOrEmpty(json) ? new BudgetItemSummaryDef() : json.JsonToObject<BudgetItemSummaryDef>();
        }

        /// <summary>
        /// Stores the JSON text as given, without parsing it, and returns true once the save call
        /// returns.
        /// </summary>
        public static bool SaveBudgetItemCostSummaryDef(string definition, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                UserOptionController.SaveDefaultOption(BudgetItemCostSummaryDefOption, definition, connection);
            }
            return true;
        }

        // A budget item of the budget plan for a summarised cost item: its name, amount, units, cost driver and price item.
        public static bool CreateBudgetItemFromCostItem(string budgetPlanId, ItfmBudgetCostItem costItem, DependentInfo dependentInfo, ISessionContext context)
        {
            if (string.IsNullOrEmpty(budgetPlanId) || costItem == null)
            {
                throw new ArgumentException(S._S("The budget item needs a budget plan and a cost item."));
            }

            // Without dependent info, the parent defaults to the budget plan table and the
            // relationship tag to "BudgetPlanContainsBudgetItem".
            string parentRef = dependentInfo == null || string.IsNullOrEmpty(dependentInfo.MasterObjectTableRef) ? BudgetPlanTable : dependentInfo.MasterObjectTableRef;
            string relationshipTag = dependentInfo == null || string.IsNullOrEmpty(dependentInfo.RelationshipTag) ? "BudgetPlanContainsBudgetItem" : dependentInfo.RelationshipTag;
            var values = new Dictionary<string, object>
            {
                { "Name", costItem.DisplayText },
                { "Amount", costItem.Value },
                { "Units", costItem.TotalUnits },
                { CostItemFields.ParentLink, budgetPlanId },
                { "ParentLink_Category", parentRef.TrimEnd('#') }
            };
            // The driver and price item links are written only when the cost item carries their
            // ids. Otherwise those fields are left out of the insert.
            if (!string.IsNullOrEmpty(costItem.CostDriverRecId))
            {
                values[CostItemFields.CostDriverLink_RecID] = costItem.CostDriverRecId;
                values[CostItemFields.CostDriverLink_Category] = CostDriverTable.TrimEnd('#');
            }
            if (!string.IsNullOrEmpty(costItem.PriceListItemRecId))
            {
                values["PriceItemLink_RecID"] = costItem.PriceListItemRecId;
                values["PriceItemLink_Category"] = "BRADALIN_PriceItem";
            }

            var errors = new SaveResponseErrors();
            using (var transaction = new ObjectTransaction(context))
            {
                // The new budget item gets a fresh GUID key from ODB.NewGuid and is inserted as a
                // child of the parent record through the relationship tag.
                transaction.AddInsertChild(true, BudgetItemTable, ODB.NewGuid(context.ApplicationID()), parentRef, budgetPlanId, relationshipTag, values, errors);
                transaction.ExecuteAndCommit(errors, new ExecuteAction());
            }

            if (errors.HasErrors())
            {
                throw new SaaSException(errors.GetMessageText());
            }

            return true;
        }

        /// <summary>
        /// Returns null, meaning no filter, when there is no filter field or state, the field is
        /// absent, or its value is null or converts to an empty string. Otherwise it returns the
        /// value as a string.
        /// </summary>
        private static string FilterValue(IDictionary<string, object> filterState, string filterField)
        {
            object value;
            return string.IsNullOrEmpty(filterField) || filterState == null || !filterState.TryGetValue(filterField, out value) || value == null || Convert.ToString(value) == string.Empty
                ? null
                : Convert.ToString(value);
        }

        /// <summary>
        /// The per-field translation setting supplies texts for null and for true/false values.
        /// </summary>
        private static string SummaryText(object value, string field, TransactionSummaryDef def)
        {
            CostFieldTranslationSetting setting = null;
            if (def.translationSettings != null)
            {
                def.translationSettings.TryGetValue(field, out setting);
            }

            if (value == null)
            {
                // A null value shows the setting's nullText, or an empty string when there is
                // none.
                return setting != null && setting.nullText != null ? setting.nullText : string.Empty;
            }

            // Booleans are translated only when the field has a setting. Without one they fall
            // through to Convert.ToString.
            if (value is bool && setting != null)
            {
                return (bool)value ? setting.trueText : setting.falseText;
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Null values are dropped before aggregating. For 10, null and 30, avg gives 20, count
        /// gives 2 and sum gives 40.
        /// </summary>
        private static decimal Aggregate(string function, IEnumerable<object> values)
        {
            var numbers = values.Where(v => v != null).Select(Convert.ToDecimal).ToList();
            // The function name ignores case. A null or unknown name falls back to sum.
            switch ((function ?? "sum").ToLowerInvariant())
            {
                case "count":
                    return numbers.Count;
                case "avg":
                case "average":
                    // Average, Min and Max need at least one number, so an empty group returns 0
                    // instead.
                    return numbers.Count == 0 ? 0m : numbers.Average();
                case "min":
                    return numbers.Count == 0 ? 0m : numbers.Min();
                case "max":
                    return numbers.Count == 0 ? 0m : numbers.Max();
                default:
                    return numbers.Sum();
            }
        }
    }
}
