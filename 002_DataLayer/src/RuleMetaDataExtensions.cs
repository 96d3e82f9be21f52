/*
 * Extension methods that derive filtered or prepared rule metadata. FilterDisabled wraps the input
 * and drops every rule whose Disable flag is set, plus read-only and required entries whose field
 * is set to true in the matching disabled map. PrepareExpressions builds a wrapper in which every
 * autofill, read-only and required expression has been passed through an IExpressionPreparer. Both
 * overloads of FilterDisabled, and PrepareExpressions, return null for null input.
 */
using SaaS.Shared;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Expressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer;

public static class RuleMetaDataExtensions
{
    private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = [];

    /// <summary>
    /// Returns null both for null input and when the wrapper has no TableRef. List and dictionary
    /// properties are replaced with filtered ones, while the read-only and required expression
    /// dictionaries are filtered in place on the wrapper.
    /// </summary>
    public static IRuleMetaDataFiltered FilterDisabled(this IRuleMetaData ruleMetaData, ISessionContext sessionContext)
    {
        if (ruleMetaData == null)
        {
            return null;
        }

        RuleMetaDataFiltered result = new(ruleMetaData);
        if (result.TableRef == null)
        {
            return null;
        }

        FilterFieldDictionary(result.ReadOnlyDisabled, result.ReadOnlyExpressions);
        FilterFieldDictionary(result.RequiredDisabled, result.RequiredExpressions);

        result.DefaultValues    = result.DefaultValues.Where(r => !r.Disable).ToList();
        result.BeforeSaveValues = result.BeforeSaveValues.Where(r => !r.Disable).ToList();
        // The null check is made on the source, and an empty dictionary is substituted so the
        // result always carries a non-null RegExValidationRules.
        if (ruleMetaData.RegExValidationRules == null)
        {
            result.RegExValidationRules = new Dictionary<string, RegExValidationRule>();
        }
        else
        {
            result.RegExValidationRules = result.RegExValidationRules.Where(r => !r.Value.Disable)
                                                .ToDictionary(r => r.Key, r => r.Value);
        }
        // AutoFill is grouped by table, then by field. Each inner dictionary is filtered, and a
        // table key stays even if all of its rules were disabled.
        Dictionary<string, Dictionary<string, AutoFillRule>> newAutoFill = [];
        foreach (var tablePair in result.AutoFill)
        {
            newAutoFill[tablePair.Key] = tablePair.Value.Where(kvp => !kvp.Value.Disable)
                                                              .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
        result.AutoFill = newAutoFill;
        return result;
    }

    public static IRuleOverrideMetaData FilterDisabled(this IRuleOverrideMetaData ruleMetaData
        , ISessionContext                                                         sessionContext)
    {
        if (ruleMetaData == null)
        {
            return null;
        }

        RuleOverrideMetaDataFiltered result = new(ruleMetaData);
        if (result.TableRef == null)
        {
            return null;
        }
        // Default values are filtered only when the source has them; otherwise the wrapper's value
        // is left as is.
        if (ruleMetaData.DefaultValues != null)
        {
            result.DefaultValues = result.DefaultValues.Where(r => !r.Disable).ToList();
        }
        FilterFieldDictionary(result.ReadOnlyDisabled, result.ReadOnly);
        FilterFieldDictionary(result.RequiredDisabled, result.Required);
        return result;
    }

    /// <summary>
    /// Removes each field whose disabled flag is true; a false or missing flag keeps the rule. A
    /// null dictionary on either side leaves everything unchanged. The keys are copied to an array
    /// first because removing entries while enumerating Keys would throw.
    /// </summary>
    private static void FilterFieldDictionary<T>(Dictionary<string, bool> disabled, Dictionary<string, T> rules)
    {
        if (rules != null && disabled != null)
        {
            foreach (string field in rules.Keys.ToArray())
            {
                if (disabled.TryGetValue(field, out bool isDisabled) && isDisabled)
                {
                    rules.Remove(field);
                }
            }
        }
    }

    public static RuleMetaData PrepareExpressions(this IRuleMetaData rules, ISessionContext sessionContext
        , IExpressionPreparer                                       expressionPreparer)
    {
        if (rules == null)
        {
            return null;
        }

        return new RuleMetaDataFiltered(rules)
        {
            AutoFill = rules.AutoFill.ToDictionary(p => p.Key, p => p.Value
                .ToDictionary(t => t.Key, t =>
                {
                    // The rule is cloned so the prepared expression is set on the copy, not on the
                    // input's AutoFillRule.
                    var result = (AutoFillRule)t.Value.Clone();
                    result.AutoFillExpression = expressionPreparer.PrepareExpression(result.AutoFillExpression
                        , sessionContext);
                    return result;
                })),
            ReadOnlyExpressions = rules.ReadOnlyExpressions
                .ToDictionary(p => p.Key, p => expressionPreparer
                    .PrepareExpression(p.Value, sessionContext)),
            RequiredExpressions = rules.RequiredExpressions
                .ToDictionary(p => p.Key, p => expressionPreparer
                    .PrepareExpression(p.Value, sessionContext))
        };
    }
}
