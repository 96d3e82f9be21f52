/*
 * Collects the rule names defined for a table into a RuleNamesInfo. The table's rules and its
 * overrides are parsed into one RuleCollection, and each rule group is reduced to a distinct list
 * of its non-empty names. Business rules come separately, from BusinessRule.GetUserBusinessRules,
 * and the final-state rule gives a single name, or null when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.BusinessRules;
using SaaS.WebUI.RuleDesigner.src.enitites;
using SaaS.WebUI.RuleDesigner.src.entities;

namespace SaaS.WebUI.RuleDesigner.src
{
    public static partial class RuleDesignerHelper
    {
        public static RuleNamesInfo GetRuleNamesByTable(string tableRef, ISessionContext context)
        {
            IRuleMetaData rules = Meta.Readonly.Get<IRuleMetaData>(tableRef, context);
            List<IRuleOverrideMetaData> rulesOverride = RuleDesignerController.FindTableRulesOverride(tableRef, context);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            RuleCollection all = ParseAllRules(rules, rulesOverride, table, 0, context);

            return new RuleNamesInfo
            {
                TableRef = tableRef,
                InitializationRules = Names(all.InitializationRules),
                EditingRules = Names(all.EditingRules),
                ReadOnlyRules = Names(all.ReadOnlyRules),
                RequiredRules = Names(all.RequiredRules),
                SavingRules = Names(all.SavingRules),
                RegExValidationRules = Names(all.RegExValidationRules),
                ValidationOnSaveRules = (all.ValidationOnSaveRules ?? new List<ValidationOnSaveRuleEntity>())
                    .Select(r => r.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList(),
                BusinessRules = BusinessRule.GetUserBusinessRules(context, tableRef)
                    .Select(r => r.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList(),
                FinalStateRule = all.FinalStateRuleEntity == null ? null : all.FinalStateRuleEntity.Name
            };
        }

        /// <summary>
        /// Returns an empty list, never null, for a null group. Distinct keeps the first occurrence
        /// of each name in its original order and compares names case-sensitively, so ["A", "",
        /// "A", "a"] becomes ["A", "a"].
        /// </summary>
        private static List<string> Names<T>(IEnumerable<T> rules) where T : RuleEntityBase
        {
            if (rules == null)
            {
                return new List<string>();
            }
            return rules.Select(r => r.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        }
    }
}
