/*
 * Turns a table's stored rule metadata into flat entity lists for the rule designer, optionally
 * merged with override layers, and also edits the underlying rule collections in place. The Parse
 * methods print each expression to text at a caller-given width through ExpressionPrinter, using
 * the status from GetStatus, and resolve labels through GetDisplayName. ParseAllRules and
 * ParseAllOverrideRules fill one RuleCollection by calling the per-kind parsers, and each parser
 * assigns only its own properties on that collection. The Update, Add and Delete helpers find a
 * rule by field name or by expression and mutate the caller's list or dictionary directly. When
 * the lookup fails they throw RuleNotFoundException or DuplicateRuleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.RuleDesigner.src.enitites;
using SaaS.WebUI.RuleDesigner.src.entities;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ExpressionHelper = HEAT.Form.FormServiceController.ExpressionHelper;

namespace SaaS.WebUI.RuleDesigner.src
{
    public static partial class RuleDesignerHelper 
    {
        /// <summary>
        /// Format template whose {0} receives the printed new expression.
        /// UpdateValidationOnSaveRuleInCollection uses it when more than one existing rule matches
        /// the requested change.
        /// </summary>
        public const string DuplicateValidationRuleExceptionTpl = "Validation rule with expression '{0}' already exists.";
        /// <summary>
        /// Builds one entity per default-value rule in stored order, so Order is the zero-based
        /// position: the third rule gets Order 2. Every entity starts with IsOriginal true, and the
        /// override-aware overloads clear it later. Each rule is cast to the concrete FieldRule
        /// type, so any other IFieldRule implementation in DefaultValues ends in an
        /// InvalidCastException.
        /// </summary>
        public static List<InitializationRuleEntity> ParseInitRules(IRuleMetaData allRules, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            List<InitializationRuleEntity> rules = new List<InitializationRuleEntity>();
            // Running position used as Order. It is incremented only after the entity has been
            // added.
            int i = 0;
            foreach(IFieldRule rule in allRules.DefaultValues)
            {
                FieldRule r = (FieldRule)rule;
                InitializationRuleEntity entity = new InitializationRuleEntity()
                {
                    Order = i,
                    FieldName = r.FieldName,
                    DisplayName = GetDisplayName(table, r.FieldName),
                    Expression = ExpressionPrinter.ExpressionToString(r.Expression, context, null, expressionWidth, GetStatus(context, table.TableRef)),
                    IsOriginal = true,
                    Disable = r.Disable,
                    Name = r.Name,
                    Description = r.Description
                };
                rules.Add(entity);
                i++;
            }
            return rules;
        }
        
        /// <summary>
        /// Reports which override layers touch the default-value rule of one field. A layer whose
        /// matching rule is flagged IsDeleted goes into Deleted, and any other matching layer goes
        /// into Edited. Layers with no rule for the field appear in neither list.
        /// </summary>
        public static RuleInfoData GetInitRuleInfo(string fieldName, IEnumerable<IRuleOverrideMetaData> allRulesOverride)
        {
            var result = new RuleInfoData();
            result.FieldName = fieldName;
            foreach (IRuleOverrideMetaData item in allRulesOverride)
            {
                foreach (IFieldOverrideRule rule in item.DefaultValues)
                {
                    if (rule.FieldName == fieldName)
                    {
                        if (rule.IsDeleted)
                        {
                            result.Deleted.Add(item.OverrideKey);
                        }
                        else
                        {
                            result.Edited.Add(item.OverrideKey);
                        }
                        // Stops at the first rule for this field within the current layer, so each
                        // override key lands in at most one of the two lists, and only once.
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Read-only counterpart of GetInitRuleInfo. Any override layer with a ReadOnly entry for
        /// the field counts as edited, and this method never fills Deleted.
        /// </summary>
        public static RuleInfoData GetReadRuleInfo(string fieldName, IEnumerable<IRuleOverrideMetaData> allRulesOverride)
        {
            var result = new RuleInfoData();
            result.FieldName = fieldName;
            foreach (IRuleOverrideMetaData item in allRulesOverride)
            {
                if (item.ReadOnly.ContainsKey(fieldName))
                {
                    result.Edited.Add(item.OverrideKey);
                }
            }
            return result;
        }
        /// <summary>
        /// Same check as GetReadRuleInfo, but against each layer's Required entries. Only Edited is
        /// ever filled.
        /// </summary>
        public static RuleInfoData GetRequiredRuleInfo(string fieldName, IEnumerable<IRuleOverrideMetaData> allRulesOverride)
        {
            var result = new RuleInfoData();
            result.FieldName = fieldName;
            foreach (IRuleOverrideMetaData item in allRulesOverride)
            {
                if (item.Required.ContainsKey(fieldName))
                {
                    result.Edited.Add(item.OverrideKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Local rule for override update
        /// </summary>
        /// <param name="allRules"></param>
        /// <param name="allRulesOverride"></param>
        /// <param name="result"></param>
        /// <param name="table"></param>
        /// <param name="expressionWidth"></param>
        public static void ParseInitRules(IRuleMetaData allRules
                                        , IEnumerable<IRuleOverrideMetaData> allRulesOverride
                                        , RuleCollection result
                                        , ITableMetaData table
                                        , int expressionWidth, DataLayer.ISessionContext context)
        {
            // Builds the base list first, then compares each override layer against it by field
            // name only; the printed expressions stay those of the base rules. For example, with
            // base rules for A and B and an override X holding A and C, A gets IsOriginal false,
            // and X is recorded in AddedInitRules because C has no base rule.
            result.InitializationRules = ParseInitRules(allRules, table, expressionWidth, context);
            foreach (IRuleOverrideMetaData ruleOverride in allRulesOverride)
            {
                // Layers with a null or empty DefaultValues are skipped, so they can never appear
                // in AddedInitRules.
                if (ruleOverride.DefaultValues != null && ruleOverride.DefaultValues.Count > 0)
                {
                    bool isInitRuleOverrideAdded = false;
                    foreach (IFieldOverrideRule initRule in ruleOverride.DefaultValues)
                    {
                        // isAdded stays true only when no base entity has this field name. A
                        // single such field is enough to flag the whole layer.
                        bool isAdded = true;
                        foreach (InitializationRuleEntity entity in result.InitializationRules)
                        {
                            if (initRule.FieldName == entity.FieldName)
                            {
                                entity.IsOriginal = false;
                                isAdded = false;
                                break;
                            }
                        }
                        if (isAdded)
                        {
                            isInitRuleOverrideAdded = true;
                        }
                    }
                    if (isInitRuleOverrideAdded)
                    {
                        // The layer key is added once, however many new fields the layer brings.
                        result.AddedInitRules.Add(ruleOverride.OverrideKey);
                    }
                }
            }
        }
        /// <summary>
        /// Applies a single override layer on top of the base default-value rules: matching entries
        /// are removed or rewritten, and unmatched ones are appended. A null override, or one with
        /// no DefaultValues, leaves the plain base list.
        /// </summary>
        public static void ParseInitRulesOverride(IRuleMetaData allRules
                                                , IRuleOverrideMetaData allRulesOverride
                                                , RuleCollection result
                                                , ITableMetaData table
                                                , int expressionWidth, DataLayer.ISessionContext context)
        {
            result.InitializationRules = ParseInitRules(allRules, table, expressionWidth, context);
            if (allRulesOverride != null && allRulesOverride.DefaultValues != null && allRulesOverride.DefaultValues.Count > 0)
            {
                foreach (IFieldOverrideRule initRuleOverride in allRulesOverride.DefaultValues)
                {
                    bool isAdded = true;
                    foreach (InitializationRuleEntity entity in result.InitializationRules)
                    {
                        if (initRuleOverride.FieldName == entity.FieldName)
                        {
                            if (initRuleOverride.IsDeleted)
                            {
                                // Removing from the list being enumerated works here only because
                                // the loop is left right after, via the break below. Taking
                                // another step of the enumerator after the Remove would throw
                                // InvalidOperationException.
                                result.InitializationRules.Remove(entity);
                            }
                            else
                            {
                                entity.IsOriginal = false;
                                // Unlike the multi-layer overload, the override's own expression,
                                // flags, name and description replace those of the base rule.
                                // IsOriginal false marks the entry as overridden.
                                entity.Expression = ExpressionPrinter.ExpressionToString(initRuleOverride.Expression, context, null, expressionWidth, GetStatus(context, table.TableRef));
                                entity.Disable = initRuleOverride.Disable;
                                entity.Name = initRuleOverride.Name;
                                entity.Description = initRuleOverride.Description;
                            }
                            isAdded = false;
                            break;
                        }
                    }
                    if (isAdded)
                    {
                        // New entries get Order one past the current highest, not the list count,
                        // because removals above can leave gaps. With orders 0, 1 and 2 and order
                        // 1 deleted, the next added rule gets 3. An empty list starts at 0, which
                        // also keeps Max from running on an empty sequence. IsAdded tells these
                        // apart from rewritten base rules.
                        var initRuleOverrideEntity = new InitializationRuleEntity()
                        {
                            Expression = ExpressionPrinter.ExpressionToString(initRuleOverride.Expression, context, null, expressionWidth, GetStatus(context, table.TableRef)),
                            FieldName = initRuleOverride.FieldName,
                            DisplayName = GetDisplayName(table, initRuleOverride.FieldName),
                            IsOriginal = false,
                            Order = result.InitializationRules.Count == 0 ? 0 : result.InitializationRules.Max(e => e.Order) + 1,
                            IsAdded = true,
                            Disable = initRuleOverride.Disable,
                            Name = initRuleOverride.Name,
                            Description = initRuleOverride.Description
                        };
                        result.InitializationRules.Add(initRuleOverrideEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Same shape as the base ParseInitRules, but over BeforeSaveValues. Order is again the
        /// zero-based position. There is no cast to FieldRule and no IsOriginal, since saving rules
        /// are not merged with override layers in this file.
        /// </summary>
        public static List<SavingRuleEntity> ParseSavingRules(IRuleMetaData allRules, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            List<SavingRuleEntity> rules = new List<SavingRuleEntity>();
            int i = 0;
            foreach (IFieldRule r in allRules.BeforeSaveValues) 
            {
                SavingRuleEntity entity = new SavingRuleEntity(){Order = i
                                                              ,FieldName = r.FieldName
                                                              ,DisplayName = GetDisplayName(table, r.FieldName)
                                                              ,Expression = ExpressionPrinter.ExpressionToString(r.Expression, context, null, expressionWidth, GetStatus(context, table.TableRef))
                                                              ,Disable = r.Disable
                                                              ,Name = r.Name
                                                              ,Description = r.Description
                                                               };
                rules.Add(entity);
                i ++;
            }
            return rules;
        }
        /// <summary>
        /// Maps each regex validation rule to an entity. Expression is copied as the raw pattern
        /// string rather than pretty-printed, so no width, context or status is needed. A null
        /// RegExValidationRules dictionary yields an empty list, and no Order is assigned.
        /// </summary>
        public static List<RegExRuleEntity> ParseRegExValidationRules(IRuleMetaData allRules, ITableMetaData table) 
        {
            List<RegExRuleEntity> rules = new List<RegExRuleEntity>();
            if (allRules.RegExValidationRules != null)
            {
                // Walks the keys and then indexes back in, so the output follows the dictionary's
                // enumeration order.
                foreach (string s in allRules.RegExValidationRules.Keys)
                {
                    IRegExValidationRule r = allRules.RegExValidationRules[s];
                    RegExRuleEntity entity = new RegExRuleEntity(){FieldName = r.FieldName
                                                                 ,DisplayName = GetDisplayName(table, r.FieldName)
                                                                 ,Expression = r.Expression
                                                                 ,Message = r.Message
                                                                 ,Disable = r.Disable
                                                                 ,Name = r.Name
                                                                 ,Description = r.Description
                                                                  };
                    rules.Add(entity);
                }
            }
            return rules;
        }
        
        /// <summary>
        /// Each validation-on-save rule contributes a validation expression and a message
        /// expression, both printed with the status for tableRef. A rule whose entity construction
        /// throws is dropped by the empty catch. As a result, the returned list can be shorter than
        /// ValidationOnSave without any error reaching the caller. A null ValidationOnSave gives an
        /// empty list.
        /// </summary>
        public static List<ValidationOnSaveRuleEntity> ParseValidationOnSaveRules(string tableRef, IRuleMetaData allRules, int expressionWidth, DataLayer.ISessionContext context) 
        {
            List<ValidationOnSaveRuleEntity> rules = new List<ValidationOnSaveRuleEntity>();
            if (allRules.ValidationOnSave != null)
            {
                foreach (IValidationOnSaveRule r in allRules.ValidationOnSave)
                {
                    try
                    {
                        ValidationOnSaveRuleEntity entity = new ValidationOnSaveRuleEntity()
                        {
                            Disable = r.Disable,
                            CheckOnInsert = r.CheckOnInsert,
                            CheckOnUpdate = r.CheckOnUpdate,
                            MessageExpression = ExpressionPrinter.ExpressionToString(r.MessageExpression, context, null, expressionWidth, GetStatus(context, tableRef)),
                            ValidationExpression = ExpressionPrinter.ExpressionToString(r.ValidationExpression, context, null, expressionWidth, GetStatus(context, tableRef)),
                            Name = r.Name,
                            Description = r.Description
                        };
                        rules.Add(entity);
                    }
                    catch (Exception) { }
                }
            }
            return rules;
        }

        /// <summary>
        /// Parsering all load rules
        /// </summary>
        /// <param name="allRules"></param>
        /// <param name="table"></param>
        /// <param name="expressionWidth"></param>
        public static List<ReadOnlyRuleEntity> ParseReadRules(IRuleMetaData allRules, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            // One entity per key of ReadOnlyExpressions, and the key is the field name. Disable
            // and Strict are true only when the matching dictionary exists, holds the key and maps
            // it to true; a missing dictionary or key yields false.
            List<ReadOnlyRuleEntity> rules = new List<ReadOnlyRuleEntity>();
            foreach (string key in allRules.ReadOnlyExpressions.Keys)
            {
                IExpressionMetaData r = allRules.ReadOnlyExpressions[key];
                ReadOnlyRuleEntity entity = new ReadOnlyRuleEntity()
                {
                    FieldName = key
                    ,DisplayName = GetDisplayName(table, key)
                    ,Disable = allRules.ReadOnlyDisabled != null && allRules.ReadOnlyDisabled.ContainsKey(key) && allRules.ReadOnlyDisabled[key]
                    ,Strict = allRules.ReadOnlyStrict != null && allRules.ReadOnlyStrict.ContainsKey(key) && allRules.ReadOnlyStrict[key]
                    ,IsOriginal = true
                };
                // Sets the printed expression, Name and Description from the stored expression
                // metadata. When that metadata is null, all three become empty strings.
                FillInRuleEntity(entity, r, table, expressionWidth, context);
                rules.Add(entity);
            }
            return rules;
        }

        /// <summary>
        /// Parsering all load rules with collaps Onverride rules
        /// </summary>
        /// <param name="allRules"></param>
        /// <param name="allRulesOverride"></param>
        /// <param name="result"></param>
        /// <param name="table"></param>
        /// <param name="expressionWidth"></param>
        /// <param name="context"></param>
        public static void ParseReadRules(IRuleMetaData allRules 
                                        , IEnumerable<IRuleOverrideMetaData> allRulesOverride 
                                        , RuleCollection result
                                        , ITableMetaData table
                                        , int expressionWidth, DataLayer.ISessionContext context)
        {
            // Multi-layer read-only merge, working like the init version. Base entries named by
            // any layer lose IsOriginal, and layers that bring new field names are listed in
            // AddedReadOnlyRules. Expressions and the Disable and Strict flags keep their base
            // values.
            result.ReadOnlyRules = ParseReadRules(allRules, table, expressionWidth, context);
            foreach (IRuleOverrideMetaData ruleOverride in allRulesOverride)
            {
                // Layers with a null or empty ReadOnly dictionary are ignored.
                if (ruleOverride.ReadOnly != null && ruleOverride.ReadOnly.Count > 0)
                {
                    bool isReadRuleOverrideAdded = false;
                    foreach (string fieldName in ruleOverride.ReadOnly.Keys)
                    { 
                        bool isAdded = true;
                        foreach (ReadOnlyRuleEntity entity in result.ReadOnlyRules)
                        {
                            if (fieldName == entity.FieldName)
                            {
                                entity.IsOriginal = false;
                                isAdded = false;
                                break;
                            }
                        }
                        if (isAdded)
                        {
                            isReadRuleOverrideAdded = true;
                        }
                    }
                    if (isReadRuleOverrideAdded)
                    {
                        result.AddedReadOnlyRules.Add(ruleOverride.OverrideKey);
                    }
                }
            }
        }

        /// <summary>
        /// Paring READ rules 
        /// </summary>
        /// <param name="allRules"></param>
        /// <param name="allRulesOverride"></param>
        /// <param name="result"></param>
        /// <param name="table"></param>
        /// <param name="expressionWidth"></param>
        /// <param name="context"></param>
        public static void ParseReadRulesOverride(IRuleMetaData allRules 
                                                , IRuleOverrideMetaData allRulesOverride 
                                                , RuleCollection result
                                                , ITableMetaData table
                                                , int expressionWidth, DataLayer.ISessionContext context)
        {
            // Merges a single override layer into the base read-only rules. Matched entries are
            // rewritten and unmatched fields are appended, while each entry keeps the base text in
            // OriginalExpression for comparison.
            result.ReadOnlyRules = ParseReadRules(allRules, table, expressionWidth, context);
            foreach (ReadOnlyRuleEntity ruleEntity in result.ReadOnlyRules)
            {
                // Snapshot of the base text taken before any override rewrites Expression. Added
                // entries get "" instead, and the final NonEditable loop depends on this value.
                ruleEntity.OriginalExpression = ruleEntity.Expression;
            }
            if (allRulesOverride != null && allRulesOverride.ReadOnly != null && allRulesOverride.ReadOnly.Count > 0)
            {
                foreach (string fieldName in allRulesOverride.ReadOnly.Keys)
                {
                    IExpressionMetaData expression = allRulesOverride.ReadOnly[fieldName];
                    bool isAdded = true;
                    foreach (ReadOnlyRuleEntity entity in result.ReadOnlyRules)
                    {
                        if (fieldName == entity.FieldName)
                        {
                            entity.IsOriginal = false;
                            // Disable and Strict come only from the override's own dictionaries.
                            // If the override has no entry for this field, the flag becomes false
                            // even when the base rule had it set.
                            entity.Disable = allRulesOverride.ReadOnlyDisabled != null && allRulesOverride.ReadOnlyDisabled.ContainsKey(entity.FieldName) && allRulesOverride.ReadOnlyDisabled[entity.FieldName];
                            entity.Strict = allRulesOverride.ReadOnlyStrict != null && allRulesOverride.ReadOnlyStrict.ContainsKey(entity.FieldName) && allRulesOverride.ReadOnlyStrict[entity.FieldName];
                            FillInRuleEntity(entity, expression, table, expressionWidth, context);
                            // Fields are matched above with ordinal, case-sensitive ==, but
                            // ReadOnlyCompleteOverride is searched ignoring case. A list entry
                            // "Status" therefore flags an override keyed "status".
                            entity.CompleteOverride = allRulesOverride.ReadOnlyCompleteOverride.Contains(fieldName, StringComparer.OrdinalIgnoreCase);
                            isAdded = false;
                            break;
                        }
                    }
                    if (isAdded)
                    {
                        // The field has no base rule, so the entry starts with an empty
                        // OriginalExpression and IsOriginal false. Its expression, name and
                        // description are filled in from the override below.
                        var readRuleOverrideEntity = new ReadOnlyRuleEntity()
                        {
                            OriginalExpression = "",
                            FieldName = fieldName,
                            DisplayName = GetDisplayName(table, fieldName),
                            Disable = allRulesOverride.ReadOnlyDisabled != null && allRulesOverride.ReadOnlyDisabled.ContainsKey(fieldName) && allRulesOverride.ReadOnlyDisabled[fieldName],
                            Strict = allRulesOverride.ReadOnlyStrict != null && allRulesOverride.ReadOnlyStrict.ContainsKey(fieldName) && allRulesOverride.ReadOnlyStrict[fieldName],
                            IsOriginal = false,
                            CompleteOverride = allRulesOverride.ReadOnlyCompleteOverride.Contains(fieldName, StringComparer.OrdinalIgnoreCase)
                        };
                        FillInRuleEntity(readRuleOverrideEntity, expression, table, expressionWidth, context);
                        result.ReadOnlyRules.Add(readRuleOverrideEntity);
                    }
                }
            }
            foreach (ReadOnlyRuleEntity ruleEntity in result.ReadOnlyRules)
            {
                // NonEditable is true only for base rules that no override touched and whose base
                // text is empty, for example a base entry stored with a null expression, which
                // FillInRuleEntity printed as "". Every overridden or added entry has IsOriginal
                // false, so it is never marked NonEditable.
                ruleEntity.NonEditable = ruleEntity.IsOriginal && String.IsNullOrEmpty(ruleEntity.OriginalExpression);
            }
        }

        /// <summary>
        /// Parsering all required rules
        /// </summary>
        /// <param name="allRules"></param>
        /// <param name="expressionWidth"></param>
        /// <param name="context"></param>
        public static List<RequiredRuleEntity> ParseRequiredRules(IRuleMetaData allRules, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            // One entity per key of RequiredExpressions, built like the read-only rules but
            // without Strict. Disable is true only when RequiredDisabled exists, contains the key
            // and maps it to true.
            List<RequiredRuleEntity> rules = new List<RequiredRuleEntity>();
            foreach (string key in allRules.RequiredExpressions.Keys) 
            {
                IExpressionMetaData r = allRules.RequiredExpressions[key];
                RequiredRuleEntity entity = new RequiredRuleEntity() 
                {
                    FieldName = key
                    ,DisplayName = GetDisplayName(table, key)
                    ,IsOriginal = true
                    ,Disable = (allRules.RequiredDisabled != null) && (allRules.RequiredDisabled.ContainsKey(key)) && (allRules.RequiredDisabled[key])
                };
                FillInRuleEntity(entity, r, table, expressionWidth, context);
                rules.Add(entity);
            }
            return rules;
        }

        public static void ParseRequiredRules(IRuleMetaData allRules
                                            , IEnumerable<IRuleOverrideMetaData> allRulesOverride 
                                            , RuleCollection result
                                            , ITableMetaData table
                                            , int expressionWidth
                                            , DataLayer.ISessionContext context)
        {
            // Multi-layer merge for required rules. Base entries named by any layer lose
            // IsOriginal, and layers bringing unknown field names are listed once each in
            // AddedRequiredRules. Expressions stay those of the base rules.
            result.RequiredRules = ParseRequiredRules(allRules, table, expressionWidth, context);
            foreach (IRuleOverrideMetaData ruleOverride in allRulesOverride)
            {
                if (ruleOverride.Required != null && ruleOverride.Required.Count > 0)
                {
                    bool isRequiredRuleOverrideAdded = false;
                    foreach (string fieldName in ruleOverride.Required.Keys)
                    {
                        bool isAdded = true;
                        foreach (RequiredRuleEntity entity in result.RequiredRules)
                        {
                            if (fieldName == entity.FieldName)
                            {
                                entity.IsOriginal = false;
                                isAdded = false;
                                break;
                            }
                        }
                        if (isAdded)
                        {
                            isRequiredRuleOverrideAdded = true;
                        }
                    }
                    if (isRequiredRuleOverrideAdded)
                    {
                        result.AddedRequiredRules.Add(ruleOverride.OverrideKey);
                    }
                }
            }
        }
        public static void ParseRequiredRulesOverride(IRuleMetaData allRules
                                                , IRuleOverrideMetaData allRulesOverride
                                                , RuleCollection result
                                                , ITableMetaData table
                                                , int expressionWidth, DataLayer.ISessionContext context)
        {
            // Single-layer merge for required rules, working like ParseReadRulesOverride without
            // the Strict flag. OriginalExpression keeps the base text so that NonEditable can be
            // computed at the end.
            result.RequiredRules = ParseRequiredRules(allRules, table, expressionWidth, context);
            foreach (RequiredRuleEntity entity in result.RequiredRules)
            {
                entity.OriginalExpression = entity.Expression;
            }
            if (allRulesOverride != null && allRulesOverride.Required != null && allRulesOverride.Required.Count > 0)
            {
                foreach (string fieldName in allRulesOverride.Required.Keys)
                {
                    IExpressionMetaData expression = allRulesOverride.Required[fieldName];
                    bool isAdded = true;
                    foreach (RequiredRuleEntity entity in result.RequiredRules)
                    {
                        if (fieldName == entity.FieldName)
                        {
                            entity.IsOriginal = false;
                            // As with read-only rules, a missing RequiredDisabled entry in the
                            // override turns Disable off, regardless of the base value.
                            entity.Disable = allRulesOverride.RequiredDisabled != null && allRulesOverride.RequiredDisabled.ContainsKey(entity.FieldName) && allRulesOverride.RequiredDisabled[entity.FieldName];
                            FillInRuleEntity(entity, expression, table, expressionWidth, context);
                            entity.CompleteOverride = allRulesOverride.RequiredCompleteOverride.Contains(fieldName, StringComparer.OrdinalIgnoreCase);
                            isAdded = false;
                            break;
                        }
                    }
                    if (isAdded)
                    {
                        var requiredRuleOverrideEntity = new RequiredRuleEntity()
                        {
                            OriginalExpression = "",
                            FieldName = fieldName,
                            DisplayName = GetDisplayName(table, fieldName),
                            IsOriginal = false,
                            Disable = allRulesOverride.RequiredDisabled != null && allRulesOverride.RequiredDisabled.ContainsKey(fieldName) && allRulesOverride.RequiredDisabled[fieldName],
                            CompleteOverride = allRulesOverride.RequiredCompleteOverride.Contains(fieldName, StringComparer.OrdinalIgnoreCase)
                        };
                        FillInRuleEntity(requiredRuleOverrideEntity, expression, table, expressionWidth, context);
                        result.RequiredRules.Add(requiredRuleOverrideEntity);
                    }
                }
            }
            foreach (RequiredRuleEntity requiredRuleEntity in result.RequiredRules)
            {
                // Same test as for read-only rules: only untouched base entries with empty base
                // text become non-editable.
                requiredRuleEntity.NonEditable = requiredRuleEntity.IsOriginal && String.IsNullOrEmpty(requiredRuleEntity.OriginalExpression);
            }
        }
        /// <summary>
        /// Builds the full designer view of a table's rules with every override layer merged. When
        /// allRules is null, only EditingRules is filled, and it then comes from the table's
        /// calculated rules alone. allRulesOverride is enumerated by the three merge parsers, and
        /// table.TableRef supplies the status for validation and final-state printing.
        /// </summary>
        public static RuleCollection ParseAllRules(IRuleMetaData allRules
                                                 , IEnumerable<IRuleOverrideMetaData> allRulesOverride
                                                 , ITableMetaData table
                                                 , int expressionAreaWidth, DataLayer.ISessionContext context) 
        {
            RuleCollection result = new RuleCollection();
            if (allRules != null)
            {
                ParseInitRules(allRules, allRulesOverride, result, table, expressionAreaWidth, context);
                ParseReadRules(allRules, allRulesOverride, result, table, expressionAreaWidth, context);
                ParseRequiredRules(allRules, allRulesOverride, result, table, expressionAreaWidth, context);
                result.SavingRules = ParseSavingRules(allRules, table, expressionAreaWidth, context);
                result.RegExValidationRules = ParseRegExValidationRules(allRules, table);
                result.ValidationOnSaveRules = ParseValidationOnSaveRules(table.TableRef, allRules, expressionAreaWidth, context);
                // ParseFinalStateRule would return null for a missing rule anyway. This check only
                // skips the call and leaves FinalStateRuleEntity unset.
                if (allRules.FinalStateRule != null)
                {
                    result.FinalStateRuleEntity = ParseFinalStateRule(table.TableRef, allRules, expressionAreaWidth, context);
                }

            }
            // Runs even when allRules is null. ParseEditRules then skips the auto-fill part, so
            // the table's calculated rules are always listed.
            result.EditingRules = ParseEditRules(allRules, table, expressionAreaWidth, context);
            return result;
        }
        /// <summary>
        /// Resolves just one override layer, and only for initialization, read-only and required
        /// rules. Saving, regex, validation-on-save, editing and final-state properties of the
        /// returned collection are left unset.
        /// </summary>
        public static RuleCollection ParseAllOverrideRules(IRuleMetaData allRules, IRuleOverrideMetaData allRulesOverride, string formRef, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            RuleCollection result = new RuleCollection();
            ParseInitRulesOverride(allRules, allRulesOverride, result, table, expressionWidth, context);
            ParseReadRulesOverride(allRules, allRulesOverride, result, table, expressionWidth, context);
            ParseRequiredRulesOverride(allRules, allRulesOverride, result, table, expressionWidth, context);
            return result;
        }
 
/// <summary>
/// Editing rules searializing
/// </summary>
/// <param name="allRules"></param>
/// <param name="table"></param>
/// <param name="expressionWidth"></param>
/// <returns></returns>   
        public static List<EditingRuleEntity> ParseEditRules(IRuleMetaData allRules, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            // AutoFill is nested: the outer key is the field whose change triggers the rule, and
            // the inner key is the field being set. One entity is produced per pair, so {"A":
            // {"B": r1, "C": r2}} yields two entities, A to B and A to C.
            List<EditingRuleEntity> rules = new List<EditingRuleEntity>();
            if (allRules != null)
            {
                foreach (string changedField in allRules.AutoFill.Keys)
                {
                    IReadOnlyDictionary<string, IAutoFillRule> af = allRules.AutoFill[changedField];
                    foreach (string setField in af.Keys) 
                    {
                        IAutoFillRule r = af[setField];
                        IAutoFillRule autoFillRule= (IAutoFillRule) r;
                        EditingRuleEntity entity = new EditingRuleEntity()
                        {
                            ChangedFieldName = changedField
                            ,SetFieldName = setField
                            ,SetDisplayName = GetDisplayName(table, setField)
                            ,OnlyEmpty = autoFillRule.OnlyEmpty
                            ,Cascade = autoFillRule.Cascade
                            ,Expression = ExpressionPrinter.ExpressionToString(autoFillRule.AutoFillExpression, context, null, expressionWidth, GetStatus(context, table.TableRef))
                            ,Disable = r.Disable
                            ,Name = autoFillRule.Name
                            ,Description = autoFillRule.Description
                        };
                        rules.Add(entity);
                    }
                }
            }

            // Calculated rules come from the table rather than from allRules and are appended
            // after the auto-fill ones. An empty ChangedFieldName sets them apart. ConditionType
            // holds the ToString form of rule.Calculated, while Disable, OnlyEmpty and Cascade
            // keep their defaults.
            foreach (string calculatedField in table.CalculatedRules.Keys)
            {
                IFieldCalculateRule rule = table.CalculatedRules[calculatedField];
                EditingRuleEntity entity = new EditingRuleEntity()
                {
                    ChangedFieldName = String.Empty,
                    SetFieldName = calculatedField,
                    SetDisplayName = GetDisplayName(table, calculatedField),
                    Expression = ExpressionPrinter.ExpressionToString(rule.CalculatedExpression, context, null, expressionWidth, GetStatus(context, table.TableRef)),
                    ConditionType = rule.Calculated.ToString(),
                    RecalculateOnLoad = rule.RecalculateOnLoad,
                    Name = rule.Name,
                    Description = rule.Description
                };
                rules.Add(entity);
            }

            return rules;
        }

        /// <summary>
        /// Every printing call in this file gets its status through this method, passing the
        /// context and table reference straight to ExpressionHelper.GetPrettyPrintStatus.
        /// </summary>
        private static DataLayer.ExpressionStatus.Status GetStatus(DataLayer.ISessionContext context, string tableRef)
        {
            return ExpressionHelper.GetPrettyPrintStatus(context, tableRef);    
        }

        /// <summary>
        /// removing rule from the list of rules
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="fieldName"></param>
        public static void DeleteInitRuleFromCollection(List<FieldRule> rules, string fieldName) 
        {
            // Removes only the first rule with this field name, so later rules with the same name
            // stay in the list. The break right after Remove is required: the List enumerator
            // throws InvalidOperationException on its next step once the list has changed.
            bool isFound = false;
            foreach (FieldRule r in rules) 
            {
                if (r.FieldName == fieldName) 
                {
                    rules.Remove(r);
                    isFound = true;
                    break;
                }
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Initialization rule with field name '{0}' was not found.", fieldName));
            }
        }
        
/// <summary>
/// updating existing rule inside the list of rules
/// </summary>
/// <param name="rules"></param>
/// <param name="oldFieldName"></param>
/// <param name="newFieldName"></param>
/// <param name="expr"></param>
/// <param name="disable"></param>
/// <param name="ruleName"></param>
/// <param name="description"></param>
        public static void UpdateInitRuleInCollection(List<FieldRule> rules, string oldFieldName, string newFieldName, ExpressionMetaData expr, bool disable, string ruleName, string description) 
        {
            // Renames the first rule with the old field name and overwrites its expression, flag,
            // name and description in place. The caller sees the change through its own list. A
            // missing field name throws RuleNotFoundException and leaves the list unchanged.
            bool isFound = false;
            foreach (FieldRule r in rules) 
            {
                if (r.FieldName == oldFieldName) 
                {
                    r.FieldName = newFieldName;
                    r.Expression = expr;
                    r.Disable = disable;
                    r.Name = ruleName;
                    r.Description = description;
                    isFound = true;
                    break;
                }
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Initialization rule with field name '{0}' was not found.", oldFieldName));
            }
        }

        /// <summary>
        /// Updating saving rule in collection
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="oldFieldName"></param>
        /// <param name="newFieldName"></param>
        /// <param name="expr"></param>
        /// <param name="sessionContext"></param>
        public static void UpdateSavingRuleInCollection(List<FieldRule> rules, string oldFieldName, string newFieldName, ExpressionMetaData expr, bool disable, string ruleName, string description, DataLayer.ISessionContext sessionContext) 
        {
            // Same in-place update as UpdateInitRuleInCollection, applied to a saving rule list.
            // Only the first rule with the old field name is changed.
            bool isFound = false;
            foreach (FieldRule r in rules) 
            {
                if (r.FieldName == oldFieldName) 
                {
                    r.FieldName = newFieldName;
                    r.Expression = expr;
                    r.Disable = disable;
                    r.Name = ruleName;
                    r.Description = description;
                    isFound = true;
                    break;
                }
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Saving rule with field name '{0}' was not found.", oldFieldName));
            }
        }

        /// <summary>
        /// Updating Regexp validation rule
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="oldFieldName"></param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="message"></param>
        /// <param name="disable"></param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        public static void UpdateRegExValidationRuleInCollection(Dictionary<string, RegExValidationRule> rules, string oldFieldName, string newFieldName, string expression, string message, bool disable, string ruleName, string description) 
        {
            // Matches on the rule's FieldName, not on the dictionary key. When the field is
            // renamed, the key it is stored under stays as it was. Changing the value's properties
            // during the loop is allowed, because the dictionary itself is not modified.
            bool isFound = false;
            foreach (KeyValuePair<string, RegExValidationRule> pair in rules) 
            {
                if (pair.Value.FieldName == oldFieldName) 
                {
                    pair.Value.FieldName = newFieldName;
                    pair.Value.Expression = expression;
                    pair.Value.Message = message;
                    pair.Value.Disable = disable;
                    pair.Value.Name = ruleName;
                    pair.Value.Description = description;
                    isFound = true;
                    break;
                }
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Validation rule with field name '{0}' was not found.", oldFieldName));
            }
        }

        /// <summary>
        /// Prints the expression at a fixed width of 80 and parses the text back, which yields a
        /// freshly parsed tree. The printer gets no table reference or status, while parsing uses a
        /// status built for tableRef with doDetailedValidation on.
        /// </summary>
        public static ExpressionMetaData GetExpression(ExpressionMetaData expr, string tableRef, DataLayer.ISessionContext context)
        {
            return DataLayer.ExpressionParser2.ParseExpression(ExpressionPrinter.ExpressionToString(expr, context, null, 80, null), new DataLayer.ExpressionStatus.Status { context = context, tableRef = tableRef, doDetailedValidation = true });
        }

        /// <summary>
        /// Same round trip, but the given status and tableRef are used for both printing and
        /// parsing. UpdateValidationOnSaveRuleInCollection relies on this so every stored rule is
        /// compared in the same reparsed form.
        /// </summary>
        public static ExpressionMetaData GetExpression(ExpressionMetaData expr, string tableRef, DataLayer.ISessionContext context, DataLayer.ExpressionStatus.Status status)
        {
            return DataLayer.ExpressionParser2.ParseExpression(ExpressionPrinter.ExpressionToString(expr, context, tableRef, 80, status), status);
        }

        /// <summary>
        /// Updating value validation
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="rules"></param>
        /// <param name="oldExpression"></param>
        /// <param name="expression"></param>
        /// <param name="onInsert"></param>
        /// <param name="onUpdate"></param>
        /// <param name="message"></param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        /// <param name="expressionWidth"></param>
        /// <param name="disabled"></param>
        /// <param name="context"></param>
        public static void UpdateValidationOnSaveRuleInCollection(string tableRef, List<ValidationOnSaveRule> rules, string oldExpression, ExpressionMetaData expression, bool onInsert, bool onUpdate, ExpressionMetaData message, string ruleName, string description, int expressionWidth, bool disabled, DataLayer.ISessionContext context) 
        {
            ValidationOnSaveRule rtu;
            try
            {
                // One status object is shared by every parse in the search below, so all
                // candidates are compared under the same table and context.
                var status = new DataLayer.ExpressionStatus.Status { tableRef = tableRef, context = context };

                // A rule qualifies when its reparsed validation expression equals either the new
                // expression or the parsed oldExpression. With R1 "a>1", R2 "b>2", old "a>1" and
                // new "b>2", both rules qualify, so SingleOrDefault throws
                // InvalidOperationException. The catch below reports this as a duplicate.
                rtu = rules.SingleOrDefault(r => expression.ExpressionEquals(GetExpression(r.ValidationExpression, tableRef, context, status)) || GetExpression(r.ValidationExpression, tableRef, context, status).ExpressionEquals(DataLayer.ExpressionParser2.ParseExpression(oldExpression, status)));
                // A single match that equals only the new expression is a different rule, so it is
                // discarded and the caller gets not-found. For example, with old "c>3" absent and
                // new "b>2", R2 matches through the new expression and rtu becomes null. Editing a
                // rule without changing its expression works, because it matches both ways.
                if (rtu != null && !GetExpression(rtu.ValidationExpression, tableRef, context, status).ExpressionEquals(DataLayer.ExpressionParser2.ParseExpression(oldExpression, status)))
                {
                    rtu = null;
                }
            }
            catch (System.InvalidOperationException ex)
            {
                // The duplicate message shows the new expression printed at the caller's width.
                string expr = ExpressionPrinter.ExpressionToString(expression, context, null, expressionWidth, GetStatus(context, tableRef));
                throw new DuplicateRuleException(S._E(DuplicateValidationRuleExceptionTpl, expr), ex);
            }
            if (rtu == null) 
            {
                throw new RuleNotFoundException(S._E("Validation rule with expression '{0}' was not found.", oldExpression));
            }
            // The found rule is updated in place in the caller's list.
            rtu.ValidationExpression = expression;
            rtu.MessageExpression = message;
            rtu.CheckOnInsert = onInsert;
            rtu.CheckOnUpdate = onUpdate;
            rtu.Name = ruleName;
            rtu.Description = description;
            rtu.Disable = disabled;
        }
        /// <summary>
        /// Removing saving rule from collection
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="fieldName"></param>
        public static void DeleteSavingRuleFromCollection(List<FieldRule> rules, string fieldName) 
        {
            // Same first-match removal as DeleteInitRuleFromCollection, with break for the same
            // reason, but with a saving-rule message.
            bool isFound = false;
            foreach (FieldRule r in rules) 
            {
                if (r.FieldName == fieldName) 
                {
                    rules.Remove(r);
                    isFound = true;
                    break;
                }
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Saving rule with field name '{0}' was not found.", fieldName));
            }
        }
        public static void DeleteReadOnlyRuleFromCollection(RuleMetaData allRules, string fieldName) 
        {
            // Dictionary.Remove returns false when the key is absent, which turns into
            // RuleNotFoundException. Only the expression entry goes away; ReadOnlyDisabled and
            // ReadOnlyStrict are not touched here.
            if (!allRules.ReadOnlyExpressions.Remove(fieldName))
            {
                throw new RuleNotFoundException(S._E("Read only rule with field name '{0}' was not found.", fieldName));
            }
        }
        public static void DeleteRequiredRuleFromCollection(RuleMetaData allRules, string fieldName) 
        {
            // Same as the read-only delete; entries in RequiredDisabled are not touched.
            if(!allRules.RequiredExpressions.Remove(fieldName))
            {
                throw new RuleNotFoundException(S._E("Required rule with field name '{0}' was not found.", fieldName));
            }
        }

        /// <summary>
        /// Removing edit rule from collection
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="changedFieldName"></param>
        /// <param name="setFieldName"></param>
        public static void DeleteEditRuleFromCollection(Dictionary<string, Dictionary<string, AutoFillRule>> rules, string changedFieldName, string setFieldName) 
        {
            // Scans the whole nested structure for the pair. Both the inner and the outer
            // dictionary may be modified inside the loops, which is allowed only because both
            // loops are left at once: the inner break, then the isFound check.
            bool isFound = false;
            foreach (KeyValuePair<string, Dictionary<string, AutoFillRule>> pair in rules) 
            {
                foreach (KeyValuePair<string, AutoFillRule> p in pair.Value)
                {
                    if (pair.Key == changedFieldName && p.Key == setFieldName) 
                    {
                        pair.Value.Remove(p.Key);
                        isFound = true;
                        // Drops the changed-field key once its last target is gone, so no empty
                        // inner dictionary stays behind.
                        if (pair.Value.Count == 0)
                        {
                            rules.Remove(pair.Key);
                        }
                        break;
                    }
                }
                if (isFound) break;
            }
            if (!isFound) 
            {
                throw new RuleNotFoundException(S._E("Edit rule with field names '{0}' and '{1}' was not found.", changedFieldName, setFieldName));
            }
        }
        
        /// <summary>
        /// Adding edit rule to collection
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="changedFieldName"></param>
        /// <param name="setFieldName"></param>
        /// <param name="expr"></param>
        /// <param name="emptyOnly"></param>
        /// <param name="cascade"></param>
        public static void AddEditRuleToCollection(Dictionary<string, Dictionary<string, AutoFillRule>> rules, string changedFieldName, string setFieldName, ExpressionMetaData expr, bool emptyOnly, bool cascade, bool disable, string ruleName, string description) 
        {
            // The new rule is built up front and shared by whichever branch below stores it.
            AutoFillRule newRule = new AutoFillRule() { AutoFillExpression = expr, Cascade = cascade, OnlyEmpty = emptyOnly, Disable = disable, Name = ruleName, Description = description };
            bool changedFieldFound = false;
            foreach (KeyValuePair<string, Dictionary<string, AutoFillRule>> pair in rules) 
            {
                // Outer keys are unique, so at most one pair matches. Adding to the inner
                // dictionary does not modify the outer one being enumerated. If setFieldName
                // already has a rule under this changed field, Dictionary.Add throws
                // ArgumentException.
                if (pair.Key == changedFieldName) 
                {
                    changedFieldFound = true;
                    pair.Value.Add(setFieldName, newRule);
                }
            }
            // First rule for this changed field, so a new inner dictionary holding only this rule
            // is created.
            if (!changedFieldFound) 
            {
                Dictionary<string, AutoFillRule> innerDict = new Dictionary<string, AutoFillRule>();
                innerDict.Add(setFieldName, newRule);
                rules.Add(changedFieldName, innerDict);
            }
        }
                
        /// <summary>
        /// Parsing final story rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="allRules"></param>
        /// <param name="expressionWidth"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static FinalStateRuleEntity ParseFinalStateRule(string tableRef, IRuleMetaData allRules, int expressionWidth, DataLayer.ISessionContext context) 
        {
            // Returns null when there is no final-state rule. Otherwise the expression is printed
            // with the status for tableRef, and Exceptions is assigned directly from the stored
            // rule.
            if (allRules.FinalStateRule != null)
            {
                return new FinalStateRuleEntity()
                {
                    Expression = ExpressionPrinter.ExpressionToString(allRules.FinalStateRule.Expression, context, null, expressionWidth, GetStatus(context, tableRef)),
                    Exceptions = allRules.FinalStateRule.Exceptions,
                    Disable = allRules.FinalStateRule.Disable,
                    Name = allRules.FinalStateRule.Name,
                    Description = allRules.FinalStateRule.Description
                };
            }
            return null;
        }

        /// <summary>
        /// Filling RULE entity
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="expression"></param>
        /// <param name="table"></param>
        /// <param name="expressionWidth"></param>
        private static void FillInRuleEntity(RuleEntityFieldNameBase rule, IExpressionMetaData expression, ITableMetaData table, int expressionWidth, DataLayer.ISessionContext context) 
        {
            // Reads rule.FieldName, so callers must set FieldName before calling. A null
            // expression leaves the expression, name and description as empty strings, and the
            // override parsers later read that empty text as a base rule with nothing to edit.
            rule.DisplayName = GetDisplayName(table, rule.FieldName);
            if (expression != null) 
            {
                rule.Expression = ExpressionPrinter.ExpressionToString(expression, context, null, expressionWidth, GetStatus(context, table.TableRef));
                rule.Name = expression.Name;
                rule.Description = expression.Description;
            }
            else 
            {
                rule.Expression = string.Empty;
                rule.Name = string.Empty;
                rule.Description = string.Empty;
            }
        }
        private static string GetDisplayName(ITableMetaData table, string key) 
        {
            // Fields unknown to the table fall back to the raw key. A rule on a field missing from
            // table.Fields therefore shows its field name as the label.
            if (!table.Fields.ContainsKey(key)) 
            {
                return key;
            }
            return table.Fields[key].DisplayName;
        }
    }
}
