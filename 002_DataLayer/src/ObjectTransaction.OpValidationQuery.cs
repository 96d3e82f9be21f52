/*
 * Finds the row in a field's validation table that matches a given value, either by primary key or
 * by stored, displayed or translated text. FindValidationRecordInternal picks a field resolver for
 * the table's condition and has BuildValidationTableQuery create an ObjectQuery on the
 * transaction's connection, filtered by that condition. It then adds the value match and projects
 * the first row into a ValidationRecord. IsPotentialStateList separately checks a condition
 * expression for a reverse-relationship reference to the validated field.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using SaaS.Data;
using SaaS.Shared.Expressions;
using SaaS.Shared.Expressions.Extensions;
using System.Linq.Expressions;
using DataLayer.Contract;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using DataLayer.Expressions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Data.DBQueries;
using System.Globalization;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        public partial class ObjectOp
        {
            /// <summary>
            /// Returns the first matching row, or default when none matches. The store, display and
            /// id fields are always added, whatever additionalFieldsToFetch holds. With byId the
            /// value is compared only with the validation table's primary key.
            /// </summary>
            private ValidationRecord FindValidationRecordInternal(FieldValidationTable fieldValidationTable, string validatedFieldName, object value, 
                bool byId, bool isStateTransition, bool ignoreValidationConstraints = false, IEnumerable<string> additionalFieldsToFetch = null)
            {
                var conditionFieldResolver = CreateValidationConditionFieldResolver(validatedFieldName, isStateTransition);
                var validationQuery = BuildValidationTableQuery(fieldValidationTable, conditionFieldResolver, ignoreValidationConstraints);
                var validationTableKey = validationQuery.FirstTable.TableKey;
                
                if (additionalFieldsToFetch != null)
                    validationQuery.AddFields(validationQuery.FirstTable.TableKey, additionalFieldsToFetch);

                var valueField = validationQuery.AddField(validationTableKey, fieldValidationTable.StoreFieldRef, validationQuery.FirstTable.TableKey);
                var displayField = validationQuery.AddField(validationTableKey, fieldValidationTable.DisplayFieldRef, validationQuery.FirstTable.TableKey);
                var idField = validationQuery.AddField(validationTableKey, validationQuery.FirstTable.Table.PrimaryKeyFieldRef, null);

                if (byId)
                    validationQuery.AddWhere(r => r.of[idField] == value);
                else
                {
                    // Converts with the invariant culture and then trims, so the text compared
                    // does not depend on the session locale; e.g. a double 12.5 gives "12.5" even
                    // where the decimal separator is a comma, and " ABC " gives "ABC".
                    var fieldValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
                    Expression<Func<Record, bool>> valueCondition;
                    if (value is Currency currValue)
                    {
                        var currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(valueField.Field);
                        valueCondition = r => r.of[valueField] == currValue.Value && r.of[validationTableKey, currencyCodeFieldName] == currValue.Code;
                    }
                    else
                        valueCondition = r => r.of[valueField] == fieldValue;

                    if (displayField.ValidationListMeta != null)
                    {
                        // When the display field is itself validated against a list, the shown
                        // text is in that list's table. A left outer join under the alias
                        // ValidateAlias links the validated id column to the list's RecId, keeping
                        // rows that have no list entry, and displayField is switched to the list's
                        // display value.
                        var tableJoinColumn = $"{validationQuery.FirstTable.TableKey}.{displayField.ValidatedFieldMeta.ValidatedIdFieldRef}";
                        var validationTable = validationQuery.AddJoin(
                            "ValidateAlias",
                            ((IValidationListDefinitionBrief) displayField.ValidationListMeta).TableRef,
                            validationQuery.FirstTable,
                            QueryJoinKind.LeftOuter,
                            r => r.tf[tableJoinColumn] == r.tf["ValidateAlias.RecId"]);

                        displayField = validationQuery.AddField(validationTable.TableKey, displayField.ValidationListMeta.DisplayValue.FieldRef, null);
                    }

                    // Display matches are ORed in only when display and store fields differ:
                    // limited strings are compared directly, long strings by their first 200
                    // characters, and other types by their string form.
                    if (displayField != valueField)
                    {
                        if (displayField.IsDBLimitedStringType)
                            valueCondition = valueCondition.Or(r => r.of[displayField] == fieldValue);
                        else if (displayField.IsDBLongStringType) 
                            valueCondition = valueCondition.Or(r => SQLFunctions.Substring(r.of[displayField], 0, 200) == fieldValue);
                        else
                            valueCondition = valueCondition.Or(r => r.of[displayField].ToString() == fieldValue);
                    }

                    // Under a non-default language pack, a match on the display field's translated
                    // column is also accepted.
                    if (!_sessionContext.IsDefaultLanguagePack() && displayField.IsFlatlyTranslated)
                    {
                        var translatedColumnName = displayField.GetTranslatedQueryName(_sessionContext.LanguagePack());
                        valueCondition = valueCondition.Or(r => r.tf[translatedColumnName] == fieldValue);
                    }

                    validationQuery.AddWhere(valueCondition);
                }

                // Value is read through of, while NeutralValue is read through original_of.
                var validationQueryResult = validationQuery.Select(r => new ValidationRecord {
                                                                        Index = r.RecordIndex,
                                                                        Id = r.of[idField],
                                                                        Value = r.of[valueField].GetValue(),
                                                                        NeutralValue = r.original_of[valueField].GetValue(),
                                                                        ValidationDefId = fieldValidationTable.ValidationDefId,
                                                                        Display = r.of[displayField]
                                                                    });

                return validationQueryResult.FirstOrDefault();
            }

            /// <summary>
            /// The query runs on the transaction's own connection with ReturnComplexTypes set. The
            /// condition is skipped when constraints are ignored or none is defined; otherwise it
            /// is turned into SQL with conditionFieldResolver and a resolver bound to the
            /// validation table's key, and is localized under a non-default language pack.
            /// </summary>
            private ObjectQuery BuildValidationTableQuery(FieldValidationTable fieldValidationTable, IFieldResolver conditionFieldResolver, bool ignoreValidationConstraints)
            {
                var validationQuery = new ObjectQuery(_sessionContext, false, PasswordFieldBehavior.UI, null)
                {
                    Connection = _transaction.GetConnection(),
                    ReturnComplexTypes = true
                };
                validationQuery.AddTable(fieldValidationTable.ValidationTableRef);

                if (!ignoreValidationConstraints && fieldValidationTable.Condition != null)
                {
                    var queryTableFieldResolver = new QueryFieldResolver(null, validationQuery.FirstTable.TableKey);
                    var validationCondition = ExpressionToSQL.GetSQLExpression<bool>(fieldValidationTable.Condition,  conditionFieldResolver, queryTableFieldResolver, _sessionContext);

                    if (!_sessionContext.IsDefaultLanguagePack())
                        validationCondition = validationQuery.LocalizeValidationCondition(validationCondition);

                    validationQuery.AddWhere(validationCondition);
                }

                return validationQuery;
            }

            /// <summary>
            /// Uses the plain resolver unless this is a state validation list and
            /// IsValidationConstraintsSupported is true; the mixed resolver also receives the field
            /// name and whether this op is an Insert.
            /// </summary>
            private IFieldResolver CreateValidationConditionFieldResolver(string validatedFielName, bool isStateValidationList)
            {
                if (!isStateValidationList || !IsValidationConstraintsSupported)
                    return new ObjectTransactionFieldResolver(_transaction, Id);

                return new ObjectTransactionMixedPureCurrentAndDbFieldResolver(_transaction, Id, validatedFielName, OpKind == Kind.Insert);
            }

            /// <summary>
            /// Returns true if any property-field node in the condition is a selection whose
            /// container is a reverse relationship and whose selector equals validatedFieldName.
            /// The callback returns false on the first match and true otherwise; null nodes and
            /// nodes whose details are not selections are passed over.
            /// </summary>
            private bool IsPotentialStateList(IExpressionMetaData condition, string validatedFieldName)
            {
                // We must only inspect property fields
                var isStateList = false;
                ExpressionUtils.Traverse(condition.Tree, n =>
                    {
                        if (n != null && n.Kind == NodeKind.PropertyField)
                        {
                            var field = ((IFieldNode) n).Details as ISelectionNode;
                            if (field != null)
                            {
                                if (((field.Container as IRelationshipNode)?.RelationshipKind == RelationshipKind.Reverse) && field.Selector == validatedFieldName)
                                {
                                    isStateList = true;
                                    return false;
                                }
                            }
                        }

                        return true;
                    });

                return isStateList;
            }
        }
    }
}
