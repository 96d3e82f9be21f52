/*
 * Checks the expressions stored in metadata definitions (calculated fields, business rules and
 * their overrides, relationship conditions, calendars, searches and quick actions) by passing each
 * one to the expression parser and turning its complaints into MessageLog entries. Validate is the
 * only entry point. It stores the run mode and the message-category tables in instance fields that
 * every helper reads, then calls one Check method per metadata kind and joins their logs. In
 * Update mode, parser messages and any rewrites are reported and nothing is saved. In Regenerate
 * mode only exceptions are logged, and definitions whose expressions the parser rewrote are
 * written back through Meta.Writable.Update.
 */
using DataLayer;
using DataLayer.Expressions;
using static DataLayer.ExpressionFunction;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static SaaS.Shared.ParserStatus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.MetadataValidation
{
    /// <summary>
    /// Whatever batch mode selects this validator, every MessageLog built in this class carries
    /// BatchModeEnum.MetadataValidator. The progress event is raised with that value too, so
    /// callers cannot tell from the logs which of the two attributes caused the run.
    /// </summary>
    [BatchModeAttriubute(BatchModeEnum.Expressions)]
    [BatchModeAttriubute(BatchModeEnum.MetadataValidator)]
    public class CheckExpressions : IValidator
    {
        /// <summary>
        /// Maps a phrase found in a parser message to the MessageEnum that message is filed under;
        /// GetMessageEnum takes the first entry whose key the message contains. Validate fills it
        /// with Dictionary.Add, so an instance serves a single Validate call. A second call on the
        /// same object would add the same keys again, Add would throw ArgumentException, and that
        /// pass would end in Validate's catch with one SystemErrorCode entry.
        /// </summary>
        Dictionary<string, MessageEnum> messageCategoryList = new Dictionary<string, MessageEnum>();
        /// <summary>
        /// Phrases that mark parser messages to drop. CheckSkipMessage tests a message against all
        /// of them, and both ParseExpression overloads leave a matching message out of the logs.
        /// Validate fills this list too, so it is empty until Validate runs, and then nothing is
        /// skipped.
        /// </summary>
        List<string> messageCategorySkipList = new List<string>();
        /// <summary>
        /// Run mode copied from the parameters at the start of Validate. Every helper reads it.
        /// Update means report messages and save nothing. Regenerate means narrow the queries to
        /// the parameter tables, save rewritten definitions and log only exceptions. The helpers
        /// are private and are reached only from Validate after this field is set, so they never
        /// see a stale mode from the parameters.
        /// </summary>
        ValidatorMode validatorRunMode;

        /// <summary>
        /// Raised once, at the very start of Validate, with BatchModeEnum.MetadataValidator, and
        /// only when a handler is attached. No further progress is reported while the checks run,
        /// however many definitions they cover.
        /// </summary>
        public event UpdateMetadataValidatorRunProgressDelegate UpdateProgress;

        /// <summary>
        /// No setup happens here; the mode, the message-category map and the skip list are all
        /// filled by Validate.
        /// </summary>
        public CheckExpressions()
        {
        }

        /// <summary>
        /// Runs one validation pass and returns the combined logs. In Update mode every check runs,
        /// in a fixed order. In Regenerate mode a check runs only when its source table is listed
        /// in TableNames, in the order of the if blocks below. If an exception escapes a Check
        /// method, the pass stops. Logs from checks that had already returned stay, the failing
        /// check's partial logs are lost, and one SystemErrorCode entry with the exception text is
        /// appended.
        /// </summary>
        public List<MessageLog> Validate(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            try
            {
                // Invoked before the mode and tables are set up, so a subscriber is notified even
                // when the setup below throws.
                if (UpdateProgress != null) UpdateProgress(BatchModeEnum.MetadataValidator);

                // Must be stored before any Check method runs. Those methods and both
                // ParseExpression overloads branch on this field, not on validatorParams.
                validatorRunMode = validatorParams.ValidatorRunMode;

                // Category phrases. A logged parser message containing one of them is filed under
                // the paired enum instead of the severity-based default. For example, a message
                // saying a name is "ambiguous; possible references are ..." becomes
                // NoRelationshipInFormula. Four different phrases map to NoRelationshipInFormula,
                // so their order among themselves cannot change the result.
                messageCategoryList.Add("The THEN and ELSE clauses of an IF expression return the same constant value", MessageEnum.FormulaTransformApplied);
                messageCategoryList.Add("deprecated", MessageEnum.FormulaTypeConversion);
                messageCategoryList.Add("No relationship from", MessageEnum.NoRelationshipInFormula);
                messageCategoryList.Add("ambiguous; possible references are", MessageEnum.NoRelationshipInFormula);
                messageCategoryList.Add("There is no relationship with an empty relationship tag from", MessageEnum.NoRelationshipInFormula);
                messageCategoryList.Add("has an empty tag but it refers to the relationship", MessageEnum.NoRelationshipInFormula);

                // Parser messages containing either phrase are dropped, with no log entry. The
                // test is a case-sensitive substring match on the message text, so a reworded or
                // re-cased message would no longer be skipped.
                messageCategorySkipList.Add("This matters only if this expression is evaluated by such services.");
                messageCategorySkipList.Add("The function AuditHistoryDescription is not fully supported in calculation rules that have a Condition of After Save or that have the Also Recalculate on Load option selected");

                // Update mode runs every check over all definitions and ignores TableNames. In
                // this mode the Check methods also read every row of their tables, because their
                // IN filters apply only to Regenerate.
                if (validatorRunMode == ValidatorMode.Update)
                {
                    messageLogs.AddRange(CheckCalculatedRules(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckRules(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckOverrideRules(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckRelationshipConditions(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckCalenderConditions(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckSearchConditions(validatorParams, sessionContext, connection));
                    messageLogs.AddRange(CheckQuickActions(validatorParams, sessionContext, connection));
                }
                else if (validatorRunMode == ValidatorMode.Regenerate)
                {
                    // In Regenerate mode, each check is gated by the name of the table its
                    // definitions live in. Frs_def_tables gates two checks, because
                    // calculated-field rules and relationship conditions both sit on TableMetaData
                    // and both are saved through the same table update.
                    if ((validatorParams.TableNames.Contains("Frs_def_tables")))
                    {
                        messageLogs.AddRange(CheckCalculatedRules(validatorParams, sessionContext, connection));
                        messageLogs.AddRange(CheckRelationshipConditions(validatorParams, sessionContext, connection));
                    }

                    if ((validatorParams.TableNames.Contains("Frs_def_rules")))
                    {
                        messageLogs.AddRange(CheckRules(validatorParams, sessionContext, connection));
                    }

                    if ((validatorParams.TableNames.Contains("Frs_def_rulesoverride")))
                    {
                        messageLogs.AddRange(CheckOverrideRules(validatorParams, sessionContext, connection));
                    }

                    if ((validatorParams.TableNames.Contains("Frs_def_calendar")))
                    {
                        messageLogs.AddRange(CheckCalenderConditions(validatorParams, sessionContext, connection));
                    }

                    // Searches are parsed only as text and never rewritten, so in Regenerate mode
                    // this check can add nothing but exception logs and saves nothing.
                    if ((validatorParams.TableNames.Contains("Frs_def_searches")))
                    {
                        messageLogs.AddRange(CheckSearchConditions(validatorParams, sessionContext, connection));
                    }

                    // Quick actions are saved here only when one of their expressions was
                    // rewritten. The three search-and-link action kinds are checked but never
                    // queued for saving.
                    if ((validatorParams.TableNames.Contains("Frs_def_quick_actions")))
                    {
                        messageLogs.AddRange(CheckQuickActions(validatorParams, sessionContext, connection));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catch-all for the whole pass. BORef and the table placeholder are empty because
                // the failing definition is not known at this level. The entry is added in both
                // modes, so Regenerate runs also surface the failure.
                messageLogs.Add(new MessageLog()
                {
                    BORef = "",
                    BatchMode = BatchModeEnum.MetadataValidator,
                    MetadataType = MetaDataTypeEnum.Others,
                    MetadataSubType = MetadataSubTypeEnum.Others,
                    ExceptionMessageEnum = MessageEnum.SystemErrorCode,
                    ReplacementValues = new MessageParameters()
                    {
                        {"message", ex.Message}, {"table", ""}
                    }
                });
            }

            return messageLogs;
        }

        /// <summary>
        /// Checks each calculated-field expression of every parameter table. CalculatedRules is
        /// keyed by field name, and a key that is not a field of the same table is passed over with
        /// no message. Each expression is parsed in Set context with a Calculate configuration that
        /// carries the rule's recalculate-on-load flag and trigger condition, so the parser sees
        /// the same settings the rule runs with.
        /// </summary>
        private List<MessageLog> CheckCalculatedRules(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            // Nothing is queried here. In both modes the tables checked are exactly
            // TableMetaDatas, unlike the rule, calendar, search and quick-action checks, which
            // read their own database tables.
            foreach (TableMetaData tableMetaData in validatorParams.TableMetaDatas)
            {
                Dictionary<string, FieldMetaData> calculateFields = tableMetaData.Fields;

                // Counts rewritten rules for this table alone. The table is written at most once,
                // after all its rules are checked, and only when the count is above zero.
                int updateCounter = 0;

                foreach (KeyValuePair<string, FieldCalculateRule> calculatedRule in tableMetaData.CalculatedRules)
                {
                    // TryGetValue leaves fieldMetaData null for a missing key, and the test below
                    // turns that into a silent skip. The field's data type is needed because it
                    // becomes the result type the parser checks the expression against.
                    calculateFields.TryGetValue(calculatedRule.Key, out FieldMetaData fieldMetaData);

                    if (fieldMetaData != null)
                    {
                        ExpressionMetaData calculatedExpression = calculatedRule.Value.CalculatedExpression;
                        // The printed text is what ParseExpression inspects to choose an overload
                        // and what it shows as the old expression in Update mode; the tree itself
                        // travels separately. Enum.Parse maps the rule's Calculated value to
                        // CalculationRuleCondition by name, so both enums must share member names.
                        // A name missing from CalculationRuleCondition throws ArgumentException
                        // here, outside ParseExpression's try, and ends the whole pass in
                        // Validate's catch.
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression =
                                ExpressionPrinter.ExpressionToString(calculatedExpression, sessionContext, null, 80,
                                    null),
                            FieldName = calculatedRule.Key,
                            FieldType =
                                ExpressionParser2.ToExpressionType(fieldMetaData.DataType),
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration()
                            {
                                RuleType = BusinessRuleType.Calculate,
                                CalculateAlsoOnLoad = calculatedRule.Value.RecalculateOnLoad,
                                CalculationRuleCondition =
                                    (CalculationRuleCondition)Enum.Parse(
                                        typeof(CalculationRuleCondition),
                                        calculatedRule.Value.Calculated.ToString())
                            },
                            TableRef = tableMetaData.TableRef
                        };

                        // The table ref serves as both BORef and record id, and the rule's Name
                        // serves as both JSON id and display name in any message.
                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.FieldMetaData,
                            MetadataSubTypeEnum.FieldCalculated, calculatedExpression,
                            expressionData, tableMetaData.TableRef, "Frs_def_tables", tableMetaData.TableRef,
                            calculatedRule.Value.Name, calculatedRule.Value.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        // The rewritten tree replaces the rule's expression in both modes. In
                        // Update mode the change stays in memory only, because the write below is
                        // limited to Regenerate.
                        if (isTransformationApplied)
                        {
                            calculatedRule.Value.CalculatedExpression = transformedMetaData;
                            updateCounter++;
                        }
                    }
                }

                // The mode test encloses the counter test, so an Update run never persists a table
                // even after mutating it in memory. If this check and CheckRelationshipConditions
                // both rewrite expressions of one table, that table is written twice. The later
                // write also carries the earlier change, since both checks pass the same object.
                if (validatorRunMode == ValidatorMode.Regenerate)
                {
                    if (updateCounter > 0)
                    {
                        Meta.Writable.Update(tableMetaData, sessionContext, connection);
                    }
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Reads every row of Frs_def_rules, deserializes its JSON, and checks five kinds of
        /// expression in turn: auto-fill, before-save, default, read-only and required. A rule
        /// whose table is not among the parameter tables is skipped; GetTableFieldsMetaData logs
        /// ItemNotFound for it in Update mode. A rule with any rewritten expression is queued, and
        /// in Regenerate mode it is saved after the query has been fully read.
        /// </summary>
        private List<MessageLog> CheckRules(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            // Only TableRef and Definition are read, because every expression and name the checks
            // need comes from the JSON in Definition.
            Query queryRules = new Query();
            queryRules.AddTable("Frs_def_rules");
            queryRules.Connection = connection;

            queryRules.AddField("TableRef");
            queryRules.AddField("Definition");

            // Regenerate limits the rows to rules of the tables being regenerated, through an SQL
            // IN on TableRef. For example, parameter tables with refs A and B give TableRef IN (A,
            // B). Update mode reads every rule row.
            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                string[] tableRefs = validatorParams.TableMetaDatas.Select(s => s.TableRef).ToArray();

                queryRules.AddWhere(r => SQLFunctions.In(r.tf["TableRef"], tableRefs));
            }

            List<RuleMetaData> rulesMetaDatas = new List<RuleMetaData>();
            // Rows are read by enumerating the query. Saving is held back until the enumeration
            // ends, so no rule definition is written while rows are still being read.
            foreach (Record record in queryRules)
            {
                // Unlike the override, calendar and quick-action checks, no VerifyJson step runs
                // first. Nothing in this method catches an exception from the cast or the
                // deserialization, so such an exception would end the pass in Validate's catch.
                RuleMetaData ruleMetaData =
                    JsonObject.JsonToObject<RuleMetaData>((string)record.tf["Definition"]);
                string tableRef = record.tf["TableRef"].GetString();
                // Resolves the rule's table against the parameter tables, ignoring case, and
                // returns that table's field dictionary. Every field lookup below uses that
                // dictionary.
                messageLogs.AddRange(GetTableFieldsMetaData(validatorParams, MetaDataTypeEnum.Rule, MetadataSubTypeEnum.None,
                    tableRef, "Frs_def_rules", out TableMetaData tableMetaData, out Dictionary<string, FieldMetaData> tableFields));

                // A rule for a table outside TableMetaDatas is skipped entirely, so none of its
                // expressions are parsed and nothing about it is saved.
                if (tableMetaData == null) continue;

                // Shared by all five expression kinds of this rule. A rewrite in any of them marks
                // the whole rule definition for saving.
                int updateCounter = 0;

                // AutoFill is keyed twice: the outer key names a field of this table and each
                // inner key names a field to fill. Both must be fields of the table. A missing
                // outer field skips all of its inner rules, and a missing inner field skips just
                // that rule, in both cases with no message.
                foreach (KeyValuePair<string, Dictionary<string, AutoFillRule>> autoFillRules in ruleMetaData.AutoFill)
                {
                    tableFields.TryGetValue(autoFillRules.Key, out FieldMetaData parentFieldMetaData);

                    if (parentFieldMetaData != null)
                    {
                        foreach (KeyValuePair<string, AutoFillRule> rule in autoFillRules.Value)
                        {
                            tableFields.TryGetValue(rule.Key, out FieldMetaData fieldMetaData);

                            if (fieldMetaData != null)
                            {
                                ExpressionMetaData autofillExpression = rule.Value.AutoFillExpression;
                                // The outer key becomes OtherFieldDesignator, so the expression is
                                // checked against the object reached through that field.
                                // OtherTableRef starts as this same table and is corrected by
                                // SetOtherTableDesignator just below.
                                ExpressionData expressionData = new ExpressionData()
                                {
                                    DoDetailedValidation = true,
                                    Expression =
                                        ExpressionPrinter.ExpressionToString(autofillExpression, sessionContext, null, 80,
                                            null),
                                    FieldName = rule.Key,
                                    FieldType = ExpressionParser2.ToExpressionType(fieldMetaData.DataType),
                                    OtherFieldDesignator = autoFillRules.Key,
                                    OtherTableDesignator = "OtherObject",
                                    OtherTableRef = tableRef,
                                    TableRef = tableRef,
                                    EvalContext = ExpressionFunction.EvalContext.Set,
                                    BusinessRuleConfiguration =
                                        new BusinessRuleConfiguration() { RuleType = BusinessRuleType.AutoFill }
                                };

                                // Must run before ParseExpression, because it rewrites
                                // expressionData.OtherTableRef to the table the parent field links
                                // to or is validated against. OtherTableDesignator is already set
                                // here, so only the table ref can change. Example: a parent field
                                // linking to table X yields X; if the field is also validated by a
                                // list whose TableRef is Y, the result is Y.
                                messageLogs.AddRange(SetOtherTableDesignator(validatorParams, expressionData, MetaDataTypeEnum.Rule,
                                    MetadataSubTypeEnum.AutoFill, "Frs_def_rules", tableMetaData.TableRef,
                                    rule.Value.Name, sessionContext));

                                // The rewritten tree is stored back into the AutoFillRule, which
                                // is an object inside ruleMetaData, so saving ruleMetaData later
                                // also saves this change.
                                messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Rule, MetadataSubTypeEnum.AutoFill,
                                    autofillExpression, expressionData, tableMetaData.TableRef, "Frs_def_rules",
                                    tableMetaData.TableRef,
                                    rule.Value.Name, rule.Value.Name,
                                    sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                                if (isTransformationApplied)
                                {
                                    rule.Value.AutoFillExpression = transformedMetaData;
                                    updateCounter++;
                                }
                            }
                        }
                    }
                }

                // Before-save rules are a plain list of FieldRule. An entry whose FieldName is not
                // a field of the table is skipped without a message. The rest are parsed with the
                // BeforeSave rule type and no other-object context.
                foreach (FieldRule fieldRule in ruleMetaData.BeforeSaveValues)
                {
                    tableFields.TryGetValue(fieldRule.FieldName, out FieldMetaData fieldMetaData);

                    if (fieldMetaData != null)
                    {
                        ExpressionMetaData beforeSaveExpression = fieldRule.Expression;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression =
                                ExpressionPrinter.ExpressionToString(beforeSaveExpression, sessionContext, null, 80, null),
                            FieldName = fieldRule.FieldName,
                            FieldType =
                                ExpressionParser2.ToExpressionType(fieldMetaData.DataType),
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.BeforeSave },
                            TableRef = tableRef
                        };

                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Rule, MetadataSubTypeEnum.BeforeSave,
                            beforeSaveExpression,
                            expressionData, tableMetaData.TableRef, "Frs_def_rules", tableMetaData.TableRef,
                            fieldRule.Name, fieldRule.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            fieldRule.Expression = transformedMetaData;
                            updateCounter++;
                        }
                    }
                }

                // Default values follow the before-save path under the Default rule type.
                // Assigning fieldRule.Expression changes a property of a list element, not the
                // list, so the foreach continues normally.
                foreach (FieldRule fieldRule in ruleMetaData.DefaultValues)
                {
                    tableFields.TryGetValue(fieldRule.FieldName, out FieldMetaData fieldMetaData);

                    if (fieldMetaData != null)
                    {
                        ExpressionMetaData defaultExpression = fieldRule.Expression;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression =
                                ExpressionPrinter.ExpressionToString(defaultExpression, sessionContext, null, 80, null),
                            FieldName = fieldRule.FieldName,
                            FieldType =
                                ExpressionParser2.ToExpressionType(fieldMetaData.DataType),
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.Default },
                            TableRef = tableRef
                        };

                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Rule, MetadataSubTypeEnum.Default, defaultExpression,
                            expressionData, tableMetaData.TableRef, "Frs_def_rules", tableMetaData.TableRef,
                            fieldRule.Name, fieldRule.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            fieldRule.Expression = transformedMetaData;
                            updateCounter++;
                        }
                    }
                }

                // Read-only expressions are rebuilt into a fresh dictionary instead of being
                // assigned into the dictionary being enumerated. The copy replaces the original
                // only when at least one expression was rewritten. Keys whose value is null are
                // not copied, so when a replacement happens those keys are absent from the saved
                // rule.
                Dictionary<string, ExpressionMetaData> readOnlyExpressions =
                    new Dictionary<string, ExpressionMetaData>();
                bool readOnlyExps = false;

                foreach (KeyValuePair<string, ExpressionMetaData> readOnlyExpression in ruleMetaData.ReadOnlyExpressions)
                {
                    // A null value means the field is listed with no expression. Update mode
                    // reports it as EmptyExpression under the field key; Regenerate skips it
                    // without a message.
                    if (readOnlyExpression.Value == null)
                    {
                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.ReadOnly,
                                TableName = "Frs_def_rules",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = readOnlyExpression.Key,
                                ExceptionMessageEnum = MessageEnum.EmptyExpression,
                                ReplacementValues = new MessageParameters() { { "field", readOnlyExpression.Key } }
                            });
                        }
                    }
                    else
                    {
                        ExpressionMetaData expressionMetaData = readOnlyExpression.Value;
                        // A read-only condition has no target field and must produce a Boolean, so
                        // FieldName is null and the result type comes from DBDataType.Boolean.
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression = ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext,
                                null, 80, null),
                            FieldName = null,
                            FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                            OtherFieldDesignator = null,
                            OtherTableDesignator = null,
                            OtherTableRef = null,
                            TableRef = tableRef,
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.ReadOnly }
                        };

                        // The expression's own Name is used as both JSON id and display name and
                        // is passed as is, even when empty. CheckOverrideRules instead substitutes
                        // a generated name and reports the empty one.
                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Rule, MetadataSubTypeEnum.ReadOnly,
                            expressionMetaData, expressionData,
                            tableMetaData.TableRef, "Frs_def_rules", tableMetaData.TableRef,
                            expressionMetaData.Name, expressionMetaData.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            readOnlyExpressions.Add(readOnlyExpression.Key, transformedMetaData);
                            readOnlyExps = true;
                            updateCounter++;
                        }
                        else
                        {
                            readOnlyExpressions.Add(readOnlyExpression.Key, readOnlyExpression.Value);
                        }
                    }
                }

                if (readOnlyExps)
                {
                    ruleMetaData.ReadOnlyExpressions = readOnlyExpressions;
                }

                // Required expressions get the same treatment as read-only ones: a fresh
                // dictionary, EmptyExpression for null values in Update mode, a Boolean result
                // type, and replacement only after a rewrite. They are logged under the
                // IsMandatory subtype and rule type.
                Dictionary<string, ExpressionMetaData> requiredExpressions = new Dictionary<string, ExpressionMetaData>();
                bool requiredExps = false;
                foreach (KeyValuePair<string, ExpressionMetaData> requiredExpression in ruleMetaData.RequiredExpressions)
                {
                    if (requiredExpression.Value == null)
                    {
                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.IsMandatory,
                                TableName = "Frs_def_rules",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = requiredExpression.Key,
                                ExceptionMessageEnum = MessageEnum.EmptyExpression,
                                ReplacementValues = new MessageParameters()
                                {
                                    { "field", requiredExpression.Key }
                                }
                            });
                        }
                    }
                    else
                    {
                        ExpressionMetaData expressionMetaData = requiredExpression.Value;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression = ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext,
                                null, 80, null),
                            FieldName = null,
                            FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                            OtherFieldDesignator = null,
                            OtherTableDesignator = null,
                            OtherTableRef = null,
                            TableRef = tableRef,
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.IsMandatory }
                        };

                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Rule, MetadataSubTypeEnum.IsMandatory,
                            expressionMetaData, expressionData,
                            tableMetaData.TableRef, "Frs_def_rules", tableMetaData.TableRef,
                            expressionMetaData.Name, expressionMetaData.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            requiredExpressions.Add(requiredExpression.Key, transformedMetaData);
                            requiredExps = true;
                            updateCounter++;
                        }
                        else
                        {
                            requiredExpressions.Add(requiredExpression.Key, requiredExpression.Value);
                        }
                    }
                }

                if (requiredExps)
                {
                    ruleMetaData.RequiredExpressions = requiredExpressions;
                }

                // A rule is queued once however many of its expressions changed. The counter
                // matters only for being positive.
                if (updateCounter > 0) rulesMetaDatas.Add(ruleMetaData);
            }

            // Writes happen after the query loop and only in Regenerate. In Update mode the
            // rewritten rules are dropped when the method returns.
            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                foreach (RuleMetaData ruleMetaData in rulesMetaDatas)
                {
                    Meta.Writable.Update(ruleMetaData, sessionContext, connection);
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Reads override rows from Frs_def_rulesoverride, verifies their JSON in Update mode,
        /// deserializes them, and parses their default, read-only and required expressions the way
        /// CheckRules does. Override logs identify the record by table ref and override key joined
        /// with a comma; table T with key K gives TableIdValue "T,K". Read-only and required
        /// expressions without a Name are reported in Update mode and shown under a generated name.
        /// </summary>
        private List<MessageLog> CheckOverrideRules(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            Query queryRules = new Query();
            queryRules.AddTable("Frs_def_rulesoverride");
            queryRules.Connection = connection;

            queryRules.AddField("TableRef");
            queryRules.AddField("Definition");

            // Same IN filter on TableRef as the rule check, so Regenerate reads only overrides of
            // the tables being regenerated.
            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                string[] tableRefs = validatorParams.TableMetaDatas.Select(s => s.TableRef).ToArray();
                queryRules.AddWhere(r => SQLFunctions.In(r.tf["TableRef"], tableRefs));
            }

            List<RuleOverrideMetaData> ruleOverrideMetaDatas = new List<RuleOverrideMetaData>();
            foreach (Record record in queryRules)
            {
                string tableRef = record.tf["TableRef"].GetString();
                string definition = record.tf["Definition"].GetString();

                // VerifyJson only adds messages. Deserialization below runs regardless, and
                // nothing in this method catches an exception from it, so such an exception would
                // end the pass in Validate's catch.
                if (validatorRunMode == ValidatorMode.Update)
                {
                    messageLogs.AddRange(ValidatorHelper.VerifyJson<RuleOverrideMetaData>(tableRef,
                        definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.RuleOverrides,
                        MetadataSubTypeEnum.JsonText, "Frs_def_rulesoverride",
                        "Frs_def_rulesoverride"));
                }

                RuleOverrideMetaData ruleOverrideMetaData =
                    JsonObject.JsonToObject<RuleOverrideMetaData>(definition);

                // The table lookup ignores case here, because it goes through
                // GetTableFieldsMetaData, unlike the exact lookup in the calendar check.
                messageLogs.AddRange(GetTableFieldsMetaData(validatorParams, MetaDataTypeEnum.RuleOverrides, MetadataSubTypeEnum.None,
                    tableRef, "Frs_def_rulesoverride", out TableMetaData tableMetaData, out Dictionary<string, FieldMetaData> tableFields));

                if (tableMetaData == null) continue;

                int updateCounter = 0;

                // Override defaults are FieldOverrideRule entries, each tied to a field that must
                // exist on the table, otherwise they are skipped silently. Their rewrites go
                // straight into the entry.
                foreach (FieldOverrideRule fieldRule in ruleOverrideMetaData.DefaultValues)
                {
                    tableFields.TryGetValue(fieldRule.FieldName, out FieldMetaData fieldMetaData);

                    if (fieldMetaData != null)
                    {
                        ExpressionMetaData overrideExpression = fieldRule.Expression;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression =
                                ExpressionPrinter.ExpressionToString(overrideExpression, sessionContext, null, 80, null),
                            FieldName = fieldRule.FieldName,
                            FieldType =
                                ExpressionParser2.ToExpressionType(fieldMetaData.DataType),
                            OtherFieldDesignator = null,
                            OtherTableDesignator = null,
                            OtherTableRef = null,
                            TableRef = tableRef,
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.Default }
                        };

                        // BORef takes tableMetaData.TableRef, which can differ in letter case from
                        // the row's tableRef because the lookup ignores case.
                        // ExpressionData.TableRef and the joined record id keep the row's own
                        // spelling.
                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.RuleOverrides,
                            MetadataSubTypeEnum.Default, overrideExpression,
                            expressionData, tableMetaData.TableRef, "Frs_def_rulesoverride",
                            tableRef + "," + ruleOverrideMetaData.OverrideKey,
                            fieldRule.Name, fieldRule.Name,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            fieldRule.Expression = transformedMetaData;
                            updateCounter++;
                        }
                    }
                }

                Dictionary<string, ExpressionMetaData> readOnlyExpressions =
                    new Dictionary<string, ExpressionMetaData>();
                bool readOnlyExps = false;

                foreach (KeyValuePair<string, ExpressionMetaData> readOnlyExpression in ruleOverrideMetaData.ReadOnly)
                {
                    if (readOnlyExpression.Value == null)
                    {
                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.RuleOverrides,
                                MetadataSubType = MetadataSubTypeEnum.ReadOnly,
                                TableName = "Frs_def_rulesoverride",
                                TableIdValue = tableRef + "," + ruleOverrideMetaData.OverrideKey,
                                JsonIdValue = readOnlyExpression.Key,
                                ExceptionMessageEnum = MessageEnum.EmptyExpression,
                                ReplacementValues = new MessageParameters() { { "field", readOnlyExpression.Key } }
                            });
                        }
                    }
                    else
                    {
                        ExpressionMetaData expressionMetaData = readOnlyExpression.Value;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression = ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext,
                                null, 80, null),
                            FieldName = null,
                            FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                            OtherFieldDesignator = null,
                            OtherTableDesignator = null,
                            OtherTableRef = null,
                            TableRef = tableRef,
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.ReadOnly }
                        };

                        // Example: a read-only entry for field Status with no Name is shown in
                        // messages as "ReadOnly Rule for Status". The raw, possibly empty Name is
                        // still passed as the JSON id in the parse below.
                        string replacementName = !string.IsNullOrEmpty(expressionMetaData.Name)
                            ? expressionMetaData.Name
                            : "ReadOnly Rule for " + readOnlyExpression.Key;
                        // Only Update mode reports the missing name, as ExpressionNameEmpty with
                        // the field key as JSON id. The parse goes ahead in both modes.
                        if (validatorRunMode == ValidatorMode.Update && string.IsNullOrEmpty(expressionMetaData.Name))
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.RuleOverrides,
                                MetadataSubType = MetadataSubTypeEnum.ReadOnly,
                                TableName = "Frs_def_rulesoverride",
                                TableIdValue = tableRef + "," + ruleOverrideMetaData.OverrideKey,
                                JsonIdValue = readOnlyExpression.Key,
                                ExceptionMessageEnum = MessageEnum.ExpressionNameEmpty,
                                ReplacementValues = new MessageParameters() { { "field", readOnlyExpression.Key } }
                            });
                        }

                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.RuleOverrides, MetadataSubTypeEnum.ReadOnly,
                            expressionMetaData, expressionData,
                            tableMetaData.TableRef, "Frs_def_rulesoverride",
                            tableRef + "," + ruleOverrideMetaData.OverrideKey,
                            expressionMetaData.Name, replacementName,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            readOnlyExpressions.Add(readOnlyExpression.Key, transformedMetaData);
                            readOnlyExps = true;
                            updateCounter++;
                        }
                        else
                        {
                            readOnlyExpressions.Add(readOnlyExpression.Key, readOnlyExpression.Value);
                        }
                    }
                }

                if (readOnlyExps)
                {
                    ruleOverrideMetaData.ReadOnly = readOnlyExpressions;
                }

                // Required overrides mirror the read-only block above under IsMandatory. A null
                // value gives EmptyExpression, and a missing name gives ExpressionNameEmpty in
                // Update mode.
                Dictionary<string, ExpressionMetaData> requiredExpressions = new Dictionary<string, ExpressionMetaData>();
                bool requiredExps = false;
                foreach (KeyValuePair<string, ExpressionMetaData> requiredExpression in ruleOverrideMetaData.Required)
                {
                    if (requiredExpression.Value == null)
                    {
                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.RuleOverrides,
                                MetadataSubType = MetadataSubTypeEnum.IsMandatory,
                                TableName = "Frs_def_rulesoverride",
                                TableIdValue = tableRef + "," + ruleOverrideMetaData.OverrideKey,
                                JsonIdValue = requiredExpression.Key,
                                ExceptionMessageEnum = MessageEnum.EmptyExpression,
                                ReplacementValues = new MessageParameters()
                                {
                                    { "field", requiredExpression.Key }
                                }
                            });
                        }
                    }
                    else
                    {
                        ExpressionMetaData expressionMetaData = requiredExpression.Value;
                        ExpressionData expressionData = new ExpressionData()
                        {
                            DoDetailedValidation = true,
                            Expression = ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext,
                                null, 80, null),
                            FieldName = null,
                            FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                            OtherFieldDesignator = null,
                            OtherTableDesignator = null,
                            OtherTableRef = null,
                            TableRef = tableRef,
                            EvalContext = ExpressionFunction.EvalContext.Set,
                            BusinessRuleConfiguration = new BusinessRuleConfiguration() { RuleType = BusinessRuleType.IsMandatory }
                        };

                        // Example: a required entry for field Priority with no Name is shown as
                        // "Required Rule for Priority".
                        string replacementName = !string.IsNullOrEmpty(expressionMetaData.Name)
                            ? expressionMetaData.Name
                            : "Required Rule for " + requiredExpression.Key;
                        if (validatorRunMode == ValidatorMode.Update && string.IsNullOrEmpty(expressionMetaData.Name))
                        {
                            messageLogs.Add(new MessageLog()
                            {
                                BORef = tableRef,
                                BatchMode = BatchModeEnum.MetadataValidator,
                                MetadataType = MetaDataTypeEnum.RuleOverrides,
                                MetadataSubType = MetadataSubTypeEnum.IsMandatory,
                                TableName = "Frs_def_rulesoverride",
                                TableIdValue = tableRef + "," + ruleOverrideMetaData.OverrideKey,
                                JsonIdValue = requiredExpression.Key,
                                ExceptionMessageEnum = MessageEnum.ExpressionNameEmpty,
                                ReplacementValues = new MessageParameters()
                                {
                                    { "field", requiredExpression.Key }
                                }
                            });
                        }

                        messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.RuleOverrides, MetadataSubTypeEnum.IsMandatory,
                            expressionMetaData, expressionData,
                            tableMetaData.TableRef, "Frs_def_rulesoverride",
                            tableRef + "," + ruleOverrideMetaData.OverrideKey,
                            expressionMetaData.Name, replacementName,
                            sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                        if (isTransformationApplied)
                        {
                            requiredExpressions.Add(requiredExpression.Key, transformedMetaData);
                            requiredExps = true;
                            updateCounter++;
                        }
                        else
                        {
                            requiredExpressions.Add(requiredExpression.Key, requiredExpression.Value);
                        }
                    }
                }

                if (requiredExps)
                {
                    ruleOverrideMetaData.Required = requiredExpressions;
                }

                // Queued only when at least one default, read-only or required expression changed.
                // The save itself waits for Regenerate mode after the loop.
                if (updateCounter > 0) ruleOverrideMetaDatas.Add(ruleOverrideMetaData);
            }

            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                foreach (RuleOverrideMetaData ruleOverrideMetaData in ruleOverrideMetaDatas)
                {
                    Meta.Writable.Update(ruleOverrideMetaData, sessionContext, connection);
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Parses the condition of every relationship that has one, on every parameter table, as a
        /// Boolean in Constraint context. The text before the first dot of the relationship key is
        /// taken as the other table. Key Child.Link gives OtherTableRef Child, and a key with no
        /// dot is used whole. Rewritten conditions are stored on the relationship object, and the
        /// table is saved in Regenerate mode.
        /// </summary>
        private List<MessageLog> CheckRelationshipConditions(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            foreach (TableMetaData tableMetaData in validatorParams.TableMetaDatas)
            {
                int updateCounter = 0;
                // Relationships without a condition are filtered out first, so neither
                // ExpressionPrinter nor ParseExpression receives a null tree from this method.
                foreach (KeyValuePair<string, RelationshipMetaData> relationship in tableMetaData.Relationships
                    .Where(w => w.Value.Condition != null))
                {
                    ExpressionMetaData relationshipConditionExpression = relationship.Value.Condition;
                    // Setting OtherTableDesignator makes the tree overload of ParseExpression pass
                    // both the designator and OtherTableRef to the parser. No
                    // BusinessRuleConfiguration is set for conditions.
                    ExpressionData expressionData = new ExpressionData()
                    {
                        DoDetailedValidation = true,
                        Expression =
                            ExpressionPrinter.ExpressionToString(relationshipConditionExpression, sessionContext,
                                null, 80, null),
                        FieldName = null,
                        FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                        OtherTableDesignator = "OtherObject",
                        OtherTableRef = relationship.Key.Split('.')[0],
                        TableRef = tableMetaData.TableRef,
                        EvalContext = ExpressionFunction.EvalContext.Constraint
                    };

                    // The relationship key is both JSON id and display name. Logs point at
                    // Frs_def_tables, since relationships are stored as part of the table
                    // definition that is saved below.
                    messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.FieldMetaData,
                        MetadataSubTypeEnum.FieldRelatedCondition, relationshipConditionExpression,
                        expressionData, tableMetaData.TableRef, "Frs_def_tables", tableMetaData.TableRef,
                        relationship.Key, relationship.Key,
                        sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                    if (isTransformationApplied)
                    {
                        relationship.Value.Condition = transformedMetaData;
                        updateCounter++;
                    }
                }

                if (validatorRunMode == ValidatorMode.Regenerate)
                {
                    if (updateCounter > 0)
                    {
                        Meta.Writable.Update(tableMetaData, sessionContext, connection);
                    }
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Reads calendar rows, verifies and deserializes their JSON, finds the owning table, and
        /// parses every calendar expression in Calendar context with no expected result type. When
        /// any expression is rewritten, the Expressions list is replaced by a rebuilt list in the
        /// same order. It holds rewritten trees where they changed and the old trees elsewhere, and
        /// the calendar is saved in Regenerate mode.
        /// </summary>
        private List<MessageLog> CheckCalenderConditions(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            Query queryCalendars = new Query();
            queryCalendars.AddTable("Frs_def_calendar");
            queryCalendars.Connection = connection;

            // CalendarName is selected, but the logs take the name from the deserialized
            // definition instead of this column.
            queryCalendars.AddFields(new[]
                {"CalendarName", "TableRef", "Definition"});

            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                string[] tableRefs = validatorParams.TableMetaDatas.Select(s => s.TableRef).ToArray();

                queryCalendars.AddWhere(r => SQLFunctions.In(r.tf["TableRef"], tableRefs));
            }

            List<CalendarMetaData> calendarMetaDatas = new List<CalendarMetaData>();

            foreach (Record calendarRecord in queryCalendars)
            {
                string tableRef = calendarRecord.tf["TableRef"].GetString();
                string definition = calendarRecord.tf["Definition"].GetString();

                if (validatorRunMode == ValidatorMode.Update)
                {
                    messageLogs.AddRange(ValidatorHelper.VerifyJson<CalendarMetaData>(tableRef,
                        definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.Calendar,
                        MetadataSubTypeEnum.JsonText, "Frs_def_calendar",
                        "Frs_def_calendar"));
                }

                int updateCounter = 0;

                CalendarMetaData calendarMetaData =
                    JsonObject.JsonToObject<CalendarMetaData>(definition);

                // An exact, case-sensitive comparison, unlike GetTableFieldsMetaData. A row whose
                // TableRef differs from a parameter table only in letter case ends up in the
                // branch below.
                TableMetaData tableMetaData =
                    validatorParams.TableMetaDatas.FirstOrDefault(w => w.TableRef == tableRef);

                // A calendar whose table is not a parameter table is skipped in both modes. Update
                // mode first logs ValidationFailed with a fixed message, rather than the
                // ItemNotFound the other checks use.
                if (tableMetaData == null)
                {
                    if (validatorRunMode == ValidatorMode.Update)
                    {
                        messageLogs.Add(new MessageLog()
                        {
                            BORef = tableRef,
                            BatchMode = BatchModeEnum.MetadataValidator,
                            MetadataType = MetaDataTypeEnum.Calendar,
                            MetadataSubType = MetadataSubTypeEnum.None,
                            TableName = "Frs_def_calendar",
                            TableIdValue = tableRef,
                            JsonIdValue = null,
                            ExceptionMessageEnum = MessageEnum.ValidationFailed,
                            ReplacementValues = new MessageParameters
                            {
                                { "name", tableRef },
                                { "message", "Invalid business Object Reference in Calendar body" }
                            }
                        });
                    }
                    continue;
                }

                // Filled in the same order as calendarMetaData.Expressions, so the rebuilt list
                // lines up one for one with the original.
                List<ExpressionMetaData> expressionMetaDatas = new List<ExpressionMetaData>();

                foreach (ExpressionMetaData expressionMetaData in calendarMetaData.Expressions)
                {
                    // Calendar expressions have no target field, and FieldType is null, so the
                    // parser is given no result type to check against.
                    ExpressionData expressionData = new ExpressionData()
                    {
                        DoDetailedValidation = true,
                        Expression =
                            ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext,
                                null, 80, null),
                        FieldName = null,
                        FieldType = null,
                        OtherFieldDesignator = null,
                        OtherTableDesignator = null,
                        OtherTableRef = null,
                        TableRef = tableRef,
                        EvalContext = ExpressionFunction.EvalContext.Calendar
                    };

                    // The calendar's name fills the record id, the JSON id and the display name
                    // alike.
                    messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Calendar, MetadataSubTypeEnum.Expression,
                        expressionMetaData,
                        expressionData,
                        tableMetaData.TableRef, "Frs_def_calendar", calendarMetaData.CalendarName,
                        calendarMetaData.CalendarName, calendarMetaData.CalendarName,
                        sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                    if (isTransformationApplied)
                    {
                        expressionMetaDatas.Add(transformedMetaData);
                        updateCounter++;
                    }
                    else
                    {
                        expressionMetaDatas.Add(expressionMetaData);
                    }
                }

                // The list is swapped in only after a rewrite, so unchanged calendars keep their
                // original list and are not queued for saving.
                if (updateCounter > 0)
                {
                    calendarMetaData.Expressions = expressionMetaDatas;
                    calendarMetaDatas.Add(calendarMetaData);
                }
            }

            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                foreach (CalendarMetaData calendarMetaData in calendarMetaDatas)
                {
                    Meta.Writable.Update(calendarMetaData, sessionContext, connection);
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Checks the field conditions of saved searches as text only. Each condition's display
        /// value is parsed in Search context with the condition's own field type, through the text
        /// overload of ParseExpression. So no rewritten tree comes back and nothing is saved. Each
        /// row has its own try/catch, so a failure logs one SystemErrorCode entry naming the search
        /// and the loop moves on to the next row.
        /// </summary>
        private List<MessageLog> CheckSearchConditions(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            Query queryRules = new Query();
            queryRules.AddTable("Frs_def_searches");
            queryRules.Connection = connection;

            queryRules.AddFields(new[]
                {"Id", "Name", "ObjectId", "Definition"});

            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                string[] tableRefs = validatorParams.TableMetaDatas.Select(s => s.TableRef).ToArray();

                // Searches are tied to their table through ObjectId, so the Regenerate filter
                // tests that column rather than TableRef.
                queryRules.AddWhere(r => SQLFunctions.In(r.tf["ObjectId"], tableRefs));
            }

            foreach (Record record in queryRules)
            {
                string tableRefValue = record.tf["ObjectId"].GetString();
                // Id and Name are read before the try so that the catch can name the failing
                // search.
                var idValue = record.tf["Id"].GetValue();
                string name = record.tf["Name"].GetString();

                try
                {
                    SearchMetaData searchMetaData =
                        JsonObject.JsonToObject<SearchMetaData>((string)record.tf["Definition"]);

                    // A search for a missing table is logged (Update mode only) and skipped. A
                    // search with a null SearchConditions list is skipped with no message.
                    messageLogs.AddRange(GetTableFieldsMetaData(validatorParams, MetaDataTypeEnum.Search, MetadataSubTypeEnum.None,
                        tableRefValue, "Frs_def_searches", out TableMetaData tableMetaData, out Dictionary<string, FieldMetaData> tableFields));

                    if (tableMetaData == null) continue;

                    if (searchMetaData.SearchConditions == null) continue;

                    // Conditions without a FieldName are filtered out here. Those whose field is
                    // not on the search's table are skipped below, also without a message.
                    foreach (SearchCondition searchCondition in searchMetaData.SearchConditions.Where(w => w.FieldName != null))
                    {
                        tableFields.TryGetValue(searchCondition.FieldName, out FieldMetaData fieldMetaData);

                        if (fieldMetaData != null)
                        {
                            // TableRef is the condition's own ObjectId, not the row's. The row's
                            // value is used only for the field lookup and BORef. Without a tree,
                            // the text overload never consults the other-object settings.
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = searchCondition.FieldValueDisplay,
                                FieldName = searchCondition.FieldName,
                                FieldType = searchCondition.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = searchCondition.ObjectId,
                                EvalContext = ExpressionFunction.EvalContext.Search
                            };

                            // The search's Name from its JSON is the record id, and the
                            // condition's field name is both JSON id and display name.
                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.Search,
                                MetadataSubTypeEnum.Filter, expressionData, tableMetaData.TableRef, "Frs_def_searches", searchMetaData.Name,
                                searchCondition.FieldName, searchCondition.FieldName, sessionContext));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged in both modes. The row Id, converted to text, is the record id, and
                    // the message ends with the search name, for example "... for search Name :
                    // 'Open items'".
                    messageLogs.Add(new MessageLog()
                    {
                        BORef = tableRefValue,
                        BatchMode = BatchModeEnum.MetadataValidator,
                        MetadataType = MetaDataTypeEnum.Search,
                        MetadataSubType = MetadataSubTypeEnum.Others,
                        TableName = "Frs_def_searches",
                        TableIdValue = idValue.ToString(),
                        JsonIdValue = null,
                        ExceptionMessageEnum = MessageEnum.SystemErrorCode,
                        ReplacementValues = new MessageParameters
                        {
                            { "table", tableRefValue },
                            { "message", ex.Message + " for search Name : '" + name + "'" }
                        }
                    });
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Reads quick-action rows and switches on ActionType to a type-specific deserializer; a
        /// type not listed here is skipped with no message. Most cases follow one pattern: verify
        /// JSON in Update mode, deserialize, and parse each expression-bearing parameter. Then the
        /// Hidden and Disabled conditions go through CheckQuickActionChildExpression, and the
        /// action is queued for saving if anything was rewritten. The three search-and-link kinds
        /// only validate.
        /// </summary>
        private List<MessageLog> CheckQuickActions(ValidatorParams validatorParams, ISessionContext sessionContext,
            IConnection connection)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            Query queryQuickActions = new Query();
            queryQuickActions.AddTable("Frs_def_quick_actions");
            queryQuickActions.Connection = connection;

            // HiddenExpression and DisabledExpression are selected as columns, but the checks read
            // those conditions from the deserialized definition instead.
            queryQuickActions.AddFields(new[]
                {
                    "Id", "TableRef", "Name",
                    "ActionType", "Definition",
                    "HiddenExpression", "DisabledExpression"
                }
            );

            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                string[] tableRefs = validatorParams.TableMetaDatas.Select(s => s.TableRef).ToArray();
                queryQuickActions.AddWhere(r => SQLFunctions.In(r.tf["TableRef"], tableRefs));
            }

            List<QuickActionMetaData> quickActionMetaDatas = new List<QuickActionMetaData>();
            foreach (Record record in queryQuickActions)
            {
                string tableRef = record.tf["TableRef"].GetString();
                string definition = record.tf["Definition"].GetString();

                // Accumulates rewrites across every expression group of one action.
                // updateCounterTemp receives the 0 or 1 result of each Hidden or Disabled check
                // before it is added in.
                int updateCounter = 0;
                int updateCounterTemp;
                // Declared once per row and shared by all cases. Each case assigns them through
                // out arguments before reading them.
                ExpressionMetaData transformedHiddenExpressionMetaData;
                ExpressionMetaData transformedDisabledExrpressionMetaData;
                // The row Id is the record id in every log for this action, whatever its type.
                string idValue = record.tf["Id"].GetString();

                string idType = record.tf["ActionType"].GetString();

                switch (idType)
                {
                    // Insert-child field values are checked against the child object. FieldName is
                    // null, the target field goes into OtherFieldDesignator, and the child table
                    // is OtherTableRef. SetOtherTableDesignator then confirms the field exists on
                    // the child table, logging FieldNotFound in Update mode, and follows the
                    // field's link or validation list.
                    case "InsertChildObject":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<InsertChildObjectActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator,
                                MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions",
                                "Frs_def_quick_actions"));
                        }

                        InsertChildObjectActionMetaData insertChildObjectActionMetaData =
                            JsonObject.JsonToObject<InsertChildObjectActionMetaData>(definition);
                        // Each FieldValue carries both a tree and its own text; the text, not a
                        // reprint of the tree, is what ParseExpression inspects and reports.
                        foreach (FieldValue fieldValue in insertChildObjectActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = null,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = fieldValue.FieldName,
                                OtherTableDesignator = "OtherObject",
                                OtherTableRef = insertChildObjectActionMetaData.ChildTableRef,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(SetOtherTableDesignator(validatorParams, expressionData, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeInsertChild, "Frs_def_quick_actions", idValue, fieldValue.FieldName,
                                sessionContext));

                            // For quick actions the field name is the JSON id, and the action's
                            // Name is what messages show. The rewritten tree goes back into the
                            // FieldValue object held by the action.
                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeInsertChild, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                insertChildObjectActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        // Hidden and Disabled conditions are optional. For a null one the helper
                        // returns a zero count and the original tree, so the assignment below
                        // happens only after a real rewrite.
                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeInsertChild,
                            insertChildObjectActionMetaData.HiddenExpression, tableRef, idValue,
                            insertChildObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));

                        if (updateCounterTemp > 0)
                        {
                            insertChildObjectActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeInsertChild,
                            insertChildObjectActionMetaData.DisabledExpression, tableRef, idValue,
                            insertChildObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out ExpressionMetaData transformedDisbledExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            insertChildObjectActionMetaData.DisabledExpression = transformedDisbledExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        // An action is queued at most once, after all its groups have been
                        // checked.
                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(insertChildObjectActionMetaData);
                        }
                        break;

                    // Update-object values target fields of the action's own table, so FieldName
                    // is set, no other-object context is given, and SetOtherTableDesignator is not
                    // called.
                    case "UpdateObject":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<UpdateObjectActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        UpdateObjectActionMetaData updateObjectActionMetaData =
                            JsonObject.JsonToObject<UpdateObjectActionMetaData>(definition);

                        // No field lookup guards this loop; a FieldName that is not on the table
                        // is left for the parser to report.
                        foreach (FieldValue fieldValue in updateObjectActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeUpdate, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                updateObjectActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeUpdate,
                            updateObjectActionMetaData.HiddenExpression, tableRef, idValue,
                            updateObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            updateObjectActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeUpdate,
                            updateObjectActionMetaData.DisabledExpression, tableRef, idValue,
                            updateObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            updateObjectActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(updateObjectActionMetaData);
                        }
                        break;

                    // Template items use the update-object settings unchanged; only the
                    // ActionTypeTemplate subtype in the logs differs.
                    case "TemplateItem":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<TemplateItemActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        TemplateItemActionMetaData templateItemActionMetaData =
                            JsonObject.JsonToObject<TemplateItemActionMetaData>(definition);
                        foreach (FieldValue fieldValue in templateItemActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeTemplate, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                templateItemActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeTemplate,
                            templateItemActionMetaData.HiddenExpression, tableRef, idValue,
                            templateItemActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            templateItemActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeTemplate,
                            templateItemActionMetaData.DisabledExpression, tableRef, idValue,
                            templateItemActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            templateItemActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(templateItemActionMetaData);
                        }
                        break;

                    // License-manager actions follow the update-object settings and are logged
                    // under ActionTypeLicenseManagement.
                    case "LicenseManager":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<LicenseManagerActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        LicenseManagerActionMetaData licenseManagerActionMetaData =
                            JsonObject.JsonToObject<LicenseManagerActionMetaData>(definition);
                        foreach (FieldValue fieldValue in licenseManagerActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeLicenseManagement, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                licenseManagerActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeLicenseManagement,
                            licenseManagerActionMetaData.HiddenExpression, tableRef, idValue,
                            licenseManagerActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            licenseManagerActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeLicenseManagement,
                            licenseManagerActionMetaData.DisabledExpression, tableRef, idValue,
                            licenseManagerActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            licenseManagerActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(licenseManagerActionMetaData);
                        }
                        break;

                    // Clone actions follow the update-object settings and are logged under
                    // ActionTypeCloneObject.
                    case "CloneObject":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<CloneObjectActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        CloneObjectActionMetaData cloneObjectActionMetaData =
                            JsonObject.JsonToObject<CloneObjectActionMetaData>(definition);
                        foreach (FieldValue fieldValue in cloneObjectActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeCloneObject, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                cloneObjectActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeCloneObject,
                            cloneObjectActionMetaData.HiddenExpression, tableRef, idValue,
                            cloneObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            cloneObjectActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeCloneObject,
                            cloneObjectActionMetaData.DisabledExpression, tableRef, idValue,
                            cloneObjectActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            cloneObjectActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(cloneObjectActionMetaData);
                        }
                        break;

                    // This action type has no definition class of its own here. Its JSON is
                    // verified and deserialized as UpdateObjectActionMetaData, and it is saved
                    // through that type, so only the ActionTypeRFCForVariance subtype in the logs
                    // sets it apart.
                    case "RFCForVariance":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<UpdateObjectActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        UpdateObjectActionMetaData rfcForVarianceActionMetaData =
                            JsonObject.JsonToObject<UpdateObjectActionMetaData>(definition);

                        foreach (FieldValue fieldValue in rfcForVarianceActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRFCForVariance, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                rfcForVarianceActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRFCForVariance,
                            rfcForVarianceActionMetaData.HiddenExpression, tableRef, idValue,
                            rfcForVarianceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            rfcForVarianceActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRFCForVariance,
                            rfcForVarianceActionMetaData.DisabledExpression, tableRef, idValue,
                            rfcForVarianceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            rfcForVarianceActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(rfcForVarianceActionMetaData);
                        }
                        break;

                    // Follows the update-object settings. Its subtype, InventoryManager, is the
                    // only quick-action subtype in this method without the ActionType prefix.
                    case "InventoryManager":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<InventoryManagerActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        InventoryManagerActionMetaData inventoryManagerActionMetaData =
                            JsonObject.JsonToObject<InventoryManagerActionMetaData>(definition);

                        foreach (FieldValue fieldValue in inventoryManagerActionMetaData.FieldValues)
                        {
                            ExpressionMetaData fieldExpression = fieldValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = fieldValue.ExpressionText,
                                FieldName = fieldValue.FieldName,
                                FieldType = fieldValue.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.InventoryManager, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, fieldValue.FieldName,
                                inventoryManagerActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                fieldValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.InventoryManager,
                            inventoryManagerActionMetaData.HiddenExpression, tableRef, idValue,
                            inventoryManagerActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            inventoryManagerActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.InventoryManager,
                            inventoryManagerActionMetaData.DisabledExpression, tableRef, idValue,
                            inventoryManagerActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            inventoryManagerActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(inventoryManagerActionMetaData);
                        }
                        break;

                    // Send-email actions carry a list of free expressions with no target field or
                    // type, plus an optional attachments filter parsed as a constraint.
                    case "SendEmail":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<SendEmailActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        SendEmailActionMetaData sendEmailActionMetaData =
                            JsonObject.JsonToObject<SendEmailActionMetaData>(definition);

                        // When the row has no TableRef, the definition's own TableRef is used.
                        // tableRef is a per-row variable, so the fallback affects only this row's
                        // remaining checks, including its Hidden and Disabled conditions.
                        if (string.IsNullOrEmpty(tableRef))
                        {
                            tableRef = sendEmailActionMetaData.TableRef;
                        }

                        // Rebuilt in order, like the calendar list, and swapped in only if some
                        // expression changed. The JSON id is null because these expressions belong
                        // to no field.
                        List<ExpressionMetaData> expressionMetaDatas = new List<ExpressionMetaData>();
                        bool expressionsUpdated = false;
                        foreach (ExpressionMetaData expressionMetaData in sendEmailActionMetaData.Expressions)
                        {
                            ExpressionMetaData tempExpressionMetaData = expressionMetaData;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression =
                                    ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext, null, 80,
                                        null),
                                FieldName = null,
                                FieldType = null,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeSendEmail, tempExpressionMetaData, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, sendEmailActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                expressionMetaDatas.Add(transformedMetaData);
                                expressionsUpdated = true;
                                updateCounter++;
                            }
                            else
                            {
                                expressionMetaDatas.Add(expressionMetaData);
                            }
                        }

                        if (expressionsUpdated)
                        {
                            sendEmailActionMetaData.Expressions = expressionMetaDatas;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSendEmail,
                            sendEmailActionMetaData.HiddenExpression, tableRef, idValue,
                            sendEmailActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            sendEmailActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSendEmail,
                            sendEmailActionMetaData.DisabledExpression, tableRef, idValue,
                            sendEmailActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            sendEmailActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        // Parsed only when the tree is present. Its text comes from the separate
                        // AttachmentsFilter string, and it runs in Constraint context rather than
                        // Autofill.
                        if (sendEmailActionMetaData.AttachmentsFilterExpr != null)
                        {
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = sendEmailActionMetaData.AttachmentsFilter,
                                FieldName = null,
                                FieldType = null,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Constraint
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeSendEmail, sendEmailActionMetaData.AttachmentsFilterExpr, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, sendEmailActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                sendEmailActionMetaData.AttachmentsFilterExpr = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(sendEmailActionMetaData);
                        }
                        break;

                    case "RunForChild":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<RunForChildActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        RunForChildActionMetaData runForChildActionMetaData =
                            JsonObject.JsonToObject<RunForChildActionMetaData>(definition);
                        // The test is on the ChildFilter text, but the tree passed on is
                        // ChildFilterExpr. With text present and a null tree, ParseExpression
                        // falls back to the text overload, and nothing can be rewritten.
                        if (runForChildActionMetaData.ChildFilter != null)
                        {
                            ExpressionMetaData expressionMetaData = runForChildActionMetaData.ChildFilterExpr;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = runForChildActionMetaData.ChildFilter,
                                FieldName = null,
                                FieldType = null,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Constraint
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRunForChild, expressionMetaData, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, runForChildActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                runForChildActionMetaData.ChildFilterExpr = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRunForChild,
                            runForChildActionMetaData.HiddenExpression, tableRef, idValue,
                            runForChildActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            runForChildActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRunForChild,
                            runForChildActionMetaData.DisabledExpression, tableRef, idValue,
                            runForChildActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            runForChildActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(runForChildActionMetaData);
                        }
                        break;

                    // Search-and-link queries are checked as text in Search context, like saved
                    // searches. The Hidden and Disabled results are discarded with out _, so a
                    // rewrite there is neither stored nor counted; Update mode still reports it.
                    // This action is never queued for saving.
                    case "GscSearchAndLink":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<GscSearchAndLinkActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        GscSearchAndLinkActionMetaData gscSearchAndLinkActionMetaData =
                            JsonObject.JsonToObject<GscSearchAndLinkActionMetaData>(definition);

                        foreach (SearchCondition searchQuery in gscSearchAndLinkActionMetaData.SearchQuery)
                        {
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = searchQuery.FieldValue,
                                FieldName = searchQuery.FieldName,
                                FieldType = searchQuery.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Search
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeGscSearchAndLink, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, gscSearchAndLinkActionMetaData.Name, sessionContext));
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeGscSearchAndLink,
                            gscSearchAndLinkActionMetaData.HiddenExpression, tableRef, idValue,
                            gscSearchAndLinkActionMetaData.Name, sessionContext,
                            out _, out _));

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeGscSearchAndLink,
                            gscSearchAndLinkActionMetaData.DisabledExpression, tableRef, idValue,
                            gscSearchAndLinkActionMetaData.Name, sessionContext,
                            out _, out _));
                        break;

                    // Handled exactly like the previous case under ActionTypeSearchAndLink;
                    // nothing from it is stored.
                    case "SearchAndLink":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<SearchAndLinkActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        SearchAndLinkActionMetaData searchAndLinkActionMetaData =
                            JsonObject.JsonToObject<SearchAndLinkActionMetaData>(definition);
                        foreach (SearchCondition searchQuery in searchAndLinkActionMetaData.SearchQuery)
                        {
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = searchQuery.FieldValue,
                                FieldName = searchQuery.FieldName,
                                FieldType = searchQuery.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Search
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeSearchAndLink, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, searchAndLinkActionMetaData.Name, sessionContext));
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSearchAndLink,
                            searchAndLinkActionMetaData.HiddenExpression, tableRef, idValue,
                            searchAndLinkActionMetaData.Name, sessionContext,
                            out _, out _));

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSearchAndLink,
                            searchAndLinkActionMetaData.DisabledExpression, tableRef, idValue,
                            searchAndLinkActionMetaData.Name, sessionContext,
                            out _, out _));
                        break;

                    // Same text-only handling under ActionTypeSearchAndUnlink; nothing from it is
                    // stored.
                    case "SearchAndUnlink":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<SearchAndUnlinkActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        SearchAndUnlinkActionMetaData searchAndUnlinkActionMetaData =
                            JsonObject.JsonToObject<SearchAndUnlinkActionMetaData>(definition);
                        foreach (SearchCondition searchQuery in searchAndUnlinkActionMetaData.SearchQuery)
                        {
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = searchQuery.FieldValue,
                                FieldName = searchQuery.FieldName,
                                FieldType = searchQuery.FieldType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Search
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeSearchAndUnlink, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, null, searchAndUnlinkActionMetaData.Name, sessionContext));
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSearchAndUnlink,
                            searchAndUnlinkActionMetaData.HiddenExpression, tableRef, idValue,
                            searchAndUnlinkActionMetaData.Name, sessionContext,
                            out _, out _));

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeSearchAndUnlink,
                            searchAndUnlinkActionMetaData.DisabledExpression, tableRef, idValue,
                            searchAndUnlinkActionMetaData.Name, sessionContext,
                            out _, out _));
                        break;

                    // Baseline parameters have no target field. Each is typed by its ParameterType
                    // and identified in logs by its Parameter name.
                    case "Baseline":
                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<BaselineActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        BaselineActionMetaData baselineActionMetaData =
                            JsonObject.JsonToObject<BaselineActionMetaData>(definition);
                        foreach (BaselineParameter baselineParameter in baselineActionMetaData.baselineParameters)
                        {
                            ExpressionMetaData fieldExpression = baselineParameter.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = baselineParameter.ExpressionText,
                                FieldName = null,
                                FieldType = baselineParameter.ParameterType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeBaseline, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue, baselineParameter.Parameter,
                                baselineActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                baselineParameter.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeBaseline,
                            baselineActionMetaData.HiddenExpression, tableRef, idValue,
                            baselineActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            baselineActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeBaseline,
                            baselineActionMetaData.DisabledExpression, tableRef, idValue,
                            baselineActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            baselineActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(baselineActionMetaData);
                        }
                        break;

                    // Report parameters mirror the baseline parameters: typed by ParameterType,
                    // identified by Parameter, and rewritten into the RptParameterValue itself.
                    case "RunReport":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<RunReportActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        RunReportActionMetaData runReportActionMetaData =
                            JsonObject.JsonToObject<RunReportActionMetaData>(definition);
                        foreach (RptParameterValue rptParameterValue in runReportActionMetaData.ReportParameters)
                        {
                            ExpressionMetaData fieldExpression = rptParameterValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = rptParameterValue.ExpressionText,
                                FieldName = null,
                                FieldType = rptParameterValue.ParameterType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRunReport, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue,
                                rptParameterValue.Parameter,
                                runReportActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                rptParameterValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRunReport,
                            runReportActionMetaData.HiddenExpression, tableRef, idValue,
                            runReportActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            runReportActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRunReport,
                            runReportActionMetaData.DisabledExpression, tableRef, idValue,
                            runReportActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            runReportActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(runReportActionMetaData);
                        }
                        break;

                    case "WebService":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<WebServiceActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        WebServiceActionMetaData webServiceActionMetaData =
                            JsonObject.JsonToObject<WebServiceActionMetaData>(definition);

                        // Input and output parameters are checked in one pass over a combined
                        // list. The new list holds the same parameter objects, since the loop
                        // assigns a property of its iteration variable, which the compiler allows
                        // only for reference types. So a rewrite stored through it reaches the
                        // action's own lists.
                        List<WSParameterValue> parameterValues = new List<WSParameterValue>(webServiceActionMetaData.InputParameters);
                        parameterValues.AddRange(webServiceActionMetaData.OutputParameters);

                        foreach (WSParameterValue wsParameterValue in parameterValues)
                        {
                            ExpressionMetaData fieldExpression = wsParameterValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = wsParameterValue.ExpressionText,
                                FieldName = null,
                                FieldType = wsParameterValue.ParameterType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeWebService, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue,
                                wsParameterValue.Parameter,
                                webServiceActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                wsParameterValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeWebService,
                            webServiceActionMetaData.HiddenExpression, tableRef, idValue,
                            webServiceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            webServiceActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeWebService,
                            webServiceActionMetaData.DisabledExpression, tableRef, idValue,
                            webServiceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            webServiceActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(webServiceActionMetaData);
                        }
                        break;

                    case "RestWebService":

                        if (validatorRunMode == ValidatorMode.Update)
                        {
                            messageLogs.AddRange(ValidatorHelper.VerifyJson<RestWebServiceActionMetaData>(tableRef,
                                definition, BatchModeEnum.MetadataValidator, MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.JsonText, "Frs_def_quick_actions", 
                                "Frs_def_quick_actions"));
                        }

                        RestWebServiceActionMetaData restWebServiceActionMetaData =
                            JsonObject.JsonToObject<RestWebServiceActionMetaData>(definition);

                        // Header, standard and end-point parameters are checked in three separate
                        // loops with identical settings. Each parameter's Name is both the field
                        // name given to the parser and the JSON id.
                        List<RWSParameterValue> headerParameters = restWebServiceActionMetaData.HeaderParameters;
                        List<RWSParameterValue> standardParameters = restWebServiceActionMetaData.StandardParameters;
                        List<RWSParameterValue> endPointParameters = restWebServiceActionMetaData.EndPointParameters;

                        foreach (RWSParameterValue parameterValue in headerParameters)
                        {
                            ExpressionMetaData fieldExpression = parameterValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = parameterValue.ExpressionText,
                                FieldName = parameterValue.Name,
                                FieldType = parameterValue.DataType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRestWebService, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue,
                                parameterValue.Name,
                                restWebServiceActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                parameterValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        foreach (RWSParameterValue parameterValue in standardParameters)
                        {
                            ExpressionMetaData fieldExpression = parameterValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = parameterValue.ExpressionText,
                                FieldName = parameterValue.Name,
                                FieldType = parameterValue.DataType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRestWebService, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue,
                                parameterValue.Name,
                                restWebServiceActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                parameterValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        foreach (RWSParameterValue parameterValue in endPointParameters)
                        {
                            ExpressionMetaData fieldExpression = parameterValue.Expression;
                            ExpressionData expressionData = new ExpressionData()
                            {
                                DoDetailedValidation = true,
                                Expression = parameterValue.ExpressionText,
                                FieldName = parameterValue.Name,
                                FieldType = parameterValue.DataType,
                                OtherFieldDesignator = null,
                                OtherTableDesignator = null,
                                OtherTableRef = null,
                                TableRef = tableRef,
                                EvalContext = ExpressionFunction.EvalContext.Autofill
                            };

                            messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions,
                                MetadataSubTypeEnum.ActionTypeRestWebService, fieldExpression, expressionData, tableRef, "Frs_def_quick_actions",
                                idValue,
                                parameterValue.Name,
                                restWebServiceActionMetaData.Name, sessionContext,
                                out bool isTransformationApplied, out ExpressionMetaData transformedMetaData));

                            if (isTransformationApplied)
                            {
                                parameterValue.Expression = transformedMetaData;
                                updateCounter++;
                            }
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRestWebService,
                            restWebServiceActionMetaData.HiddenExpression, tableRef, idValue,
                            restWebServiceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedHiddenExpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            restWebServiceActionMetaData.HiddenExpression = transformedHiddenExpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        messageLogs.AddRange(CheckQuickActionChildExpression(MetadataSubTypeEnum.ActionTypeRestWebService,
                            restWebServiceActionMetaData.DisabledExpression, tableRef, idValue,
                            restWebServiceActionMetaData.Name, sessionContext,
                            out updateCounterTemp, out transformedDisabledExrpressionMetaData));
                        if (updateCounterTemp > 0)
                        {
                            restWebServiceActionMetaData.DisabledExpression = transformedDisabledExrpressionMetaData;
                            updateCounter += updateCounterTemp;
                        }

                        if (updateCounter > 0)
                        {
                            quickActionMetaDatas.Add(restWebServiceActionMetaData);
                        }
                        break;
                }
            }

            // Regenerate saves every queued action after the query loop. In Update mode the
            // in-memory rewrites are dropped.
            if (validatorRunMode == ValidatorMode.Regenerate)
            {
                foreach (QuickActionMetaData quickActionMetaData in quickActionMetaDatas)
                {
                    Meta.Writable.Update(quickActionMetaData, sessionContext, connection);
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Parses one optional Hidden or Disabled condition of a quick action as a Boolean in
        /// Property context. For a null tree it returns no logs, a count of 0 and the input
        /// unchanged. Otherwise the count is 1 exactly when the parser applied a transformation,
        /// and the out tree is whatever ParseExpression returned. Callers add the count to their
        /// own and store the tree only when it is positive.
        /// </summary>
        private List<MessageLog> CheckQuickActionChildExpression(MetadataSubTypeEnum metadataSubType,
            ExpressionMetaData expressionMetaData, string tableRef, string tableIdValue, string replacementName,
            ISessionContext sessionContext, out int updateCounter, out ExpressionMetaData transformedExpressionMetaData)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();
            updateCounter = 0;

            // Preset so the out value is defined on the null path without another branch.
            transformedExpressionMetaData = expressionMetaData;

            if (expressionMetaData != null)
            {
                ExpressionData expressionData = new ExpressionData()
                {
                    DoDetailedValidation = true,
                    Expression =
                        ExpressionPrinter.ExpressionToString(expressionMetaData, sessionContext, null, 80,
                            null),
                    FieldName = null,
                    FieldType = ExpressionParser2.ToExpressionType(DBDataType.Boolean),
                    OtherFieldDesignator = null,
                    OtherTableDesignator = null,
                    OtherTableRef = null,
                    TableRef = tableRef,
                    EvalContext = ExpressionFunction.EvalContext.Property
                };

                // JSON id is null because these conditions belong to the action as a whole, not to
                // one of its fields.
                messageLogs.AddRange(ParseExpression(MetaDataTypeEnum.QuickActions, metadataSubType,
                    expressionMetaData, expressionData, tableRef, "Frs_def_quick_actions",
                    tableIdValue, null, replacementName, sessionContext,
                    out bool isTransformationApplied, out transformedExpressionMetaData));

                if (isTransformationApplied)
                {
                    updateCounter++;
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Adjusts expressionData in place so the parser resolves other-object references against
        /// the right table. Starting from OtherTableRef and the field named by
        /// OtherFieldDesignator, it moves OtherTableRef to the field's link target and then, if the
        /// field is validated, to its validation list's table. It returns only messages; the real
        /// result is the mutated expressionData, so it must run before ParseExpression.
        /// </summary>
        private List<MessageLog> SetOtherTableDesignator(ValidatorParams validatorParams, ExpressionData expressionData,
            MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableName,
            string tableIdValue, string jsonIdValue, ISessionContext sessionContext)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            // Blank text has nothing to resolve. Expression must not be null here, because Trim
            // would throw and this method has no try of its own.
            if (string.IsNullOrEmpty(expressionData.Expression.Trim())) return messageLogs;

            // Both the designator field and the table ref must be non-empty; otherwise
            // expressionData is returned untouched.
            if (!string.IsNullOrEmpty(expressionData.OtherFieldDesignator) &&
                !string.IsNullOrEmpty(expressionData.OtherTableRef))
            {
                messageLogs.AddRange(GetTableFieldsMetaData(validatorParams, metaDataTypeEnum, metadataSubType,
                    expressionData.OtherTableRef, tableName,
                    out TableMetaData otherTableMetaData, out Dictionary<string, FieldMetaData> otherTableFields));
                // GetTableFieldsMetaData has already logged ItemNotFound in Update mode, and
                // expressionData is left as it was.
                if (otherTableMetaData == null) return messageLogs;

                // A designator naming no field of the other table is reported as FieldNotFound.
                // BORef is the other table, while the BO placeholder carries
                // expressionData.TableRef, so for an insert-child action the message names the
                // action's own table.
                if (!otherTableFields.ContainsKey(expressionData.OtherFieldDesignator))
                {
                    if (validatorRunMode == ValidatorMode.Update)
                    {
                        messageLogs.Add(new MessageLog()
                        {
                            BORef = expressionData.OtherTableRef,
                            BatchMode = BatchModeEnum.MetadataValidator,
                            MetadataType = metaDataTypeEnum,
                            MetadataSubType = metadataSubType,
                            TableName = tableName,
                            TableIdValue = tableIdValue,
                            JsonIdValue = jsonIdValue,
                            ExceptionMessageEnum = MessageEnum.FieldNotFound,
                            ReplacementValues = new MessageParameters()
                        {
                            { "field", expressionData.OtherFieldDesignator},
                            { "BO",  expressionData.TableRef }
                        }
                        });
                    }

                    return messageLogs;
                }

                FieldMetaData otherFieldMetaData = otherTableFields[expressionData.OtherFieldDesignator];
                // A link redirects only when it names a target table. The designator becomes
                // LinkedObject only if the caller left it empty; both callers in this class set
                // OtherObject first, so for them only the table ref changes.
                if (otherFieldMetaData.Link != null && otherFieldMetaData.Link.LinkTableRef != null)
                {
                    expressionData.OtherTableRef = otherFieldMetaData.Link.LinkTableRef;
                    if (string.IsNullOrEmpty(expressionData.OtherTableDesignator))
                    {
                        expressionData.OtherTableDesignator = "LinkedObject";
                    }
                }

                string validationListRef = null;
                // This step runs after the link step, so a validated field's list table wins over
                // its link target. The list definition is fetched by the field's ValidatorRef
                // through Meta.Readonly, and only its TableRef is kept.
                if (otherTableMetaData.ValidatedFields.ContainsKey(expressionData.OtherFieldDesignator))
                {
                    validationListRef =
                        Meta.Readonly.Get<ValidationListDefinition>(
                            otherTableMetaData.ValidatedFields[expressionData.OtherFieldDesignator].ValidatorRef,
                            sessionContext).TableRef;
                }

                // An empty list table ref leaves any earlier link redirect in place.
                if (!string.IsNullOrEmpty(validationListRef))
                {
                    expressionData.OtherTableRef = validationListRef;
                    if (string.IsNullOrEmpty(expressionData.OtherTableDesignator))
                    {
                        expressionData.OtherTableDesignator = "ValidationList";
                    }
                }
            }

            return messageLogs;
        }

        /// <summary>
        /// Checks an expression given only as text: the parser re-reads expressionData.Expression,
        /// and no rewritten tree goes back to the caller even though transformations are enabled.
        /// It is called directly for search conditions and search-and-link queries, and as the
        /// fallback of the tree overload. In Update mode, logged severities pass through the skip
        /// list and GetMessageEnum; Regenerate logs only exceptions.
        /// </summary>
        private List<MessageLog> ParseExpression(MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType,
            ExpressionData expressionData, string tableRef, string tableName, string tableIdValue, string jsonIdValue,
            string replacementName,
            ISessionContext sessionContext)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            try
            {
                // Null text throws from Trim here, inside the try, so it is logged as
                // SystemErrorCode instead of escaping. Blank text yields no logs.
                if (string.IsNullOrEmpty(expressionData.Expression.Trim())) return messageLogs;

                // The flag is set on the caller's ExpressionData object and stays set after this
                // call returns.
                expressionData.DoTransformations = true;
                ParseExpressionResult expressionResult = ExpressionController.ParseExpression(expressionData, sessionContext);

                if (validatorRunMode == ValidatorMode.Update)
                {
                    if (expressionResult.ErrorMessages.Any())
                    {
                        // Info and OK messages are never logged. Every other severity is first
                        // tested against the skip list and then mapped by GetMessageEnum.
                        foreach (var errorMessage in expressionResult.ErrorMessages.Where(w =>
                            w.Severity != ErrorMessage.MessageSeverity.Info &&
                            w.Severity != ErrorMessage.MessageSeverity.OK))
                        {
                            if (!CheckSkipMessage(errorMessage))
                            {
                                // The log shows errorMessage.UnformattedMessage, while the
                                // category and skip matching test errorMessage.Message.
                                messageLogs.Add(new MessageLog()
                                {
                                    BORef = tableRef,
                                    BatchMode = BatchModeEnum.MetadataValidator,
                                    MetadataType = metaDataTypeEnum,
                                    MetadataSubType = metadataSubType,
                                    TableName = tableName,
                                    TableIdValue = tableIdValue,
                                    JsonIdValue = jsonIdValue,
                                    ExceptionMessageEnum = GetMessageEnum(errorMessage),
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "name", replacementName},
                                        { "message", errorMessage.UnformattedMessage}
                                    }
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in both modes, with the record id appended to the text,
                // for example "... for id : T,K" for an override.
                messageLogs.Add(new MessageLog()
                {
                    BORef = tableRef,
                    BatchMode = BatchModeEnum.MetadataValidator,
                    MetadataType = metaDataTypeEnum,
                    MetadataSubType = metadataSubType,
                    TableName = tableName,
                    TableIdValue = tableIdValue,
                    JsonIdValue = jsonIdValue,
                    ExceptionMessageEnum = MessageEnum.SystemErrorCode,
                    ReplacementValues = new MessageParameters()
                    {
                        { "table", tableRef },
                        { "message", ex.Message + " for id : " + tableIdValue }
                    }
                });
            }

            return messageLogs;
        }

        /// <summary>
        /// Checks a parsed expression tree and hands any rewrite back through the out parameters.
        /// The defaults set first mean "no change, original tree", and they hold whenever the
        /// method falls back, throws or the parser changes nothing. So callers may test
        /// isTransformationApplied and store the out tree without other checks.
        /// </summary>
        private List<MessageLog> ParseExpression(MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType,
            ExpressionMetaData expressionMetadata, ExpressionData expressionData, string tableRef, string tableName,
            string tableIdValue, string jsonIdValue, string replacementName,
            ISessionContext sessionContext, out bool isTransformationApplied, out ExpressionMetaData transformedExpressionMetaData)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();

            isTransformationApplied = false;
            transformedExpressionMetaData = expressionMetadata;

            try
            {
                // Falls back to the text overload when there is no tree, or when the text, once
                // trimmed, does not start with "$(". The fallback never reports a rewrite, so the
                // caller keeps its original tree. With a null tree, the text is still parsed.
                if (expressionMetadata == null || !expressionData.Expression.Trim().StartsWith("$("))
                {
                    messageLogs.AddRange(ParseExpression(metaDataTypeEnum, metadataSubType, expressionData,
                        tableRef, tableName, tableIdValue, jsonIdValue, replacementName,
                        sessionContext));
                    return messageLogs;
                }

                // The parser status is built from the tableRef argument and from the field name,
                // evaluation context and business-rule configuration in expressionData. Detailed
                // validation and transformations are on and suggestions are off.
                ExpressionStatus.Status expressionStatus = new ExpressionStatus.Status(sessionContext, tableRef, null, null, null)
                { doDetailedValidation = true, fieldName = expressionData.FieldName, functionEvalContext = expressionData.EvalContext, doSuggestions = false, businessRuleConfiguration = expressionData.BusinessRuleConfiguration, doTransformations = true };

                // Other-object context is passed only when a designator is set. An OtherTableRef
                // without a designator is ignored here.
                if (!string.IsNullOrEmpty(expressionData.OtherTableDesignator))
                {
                    expressionStatus.otherTableDesignator = expressionData.OtherTableDesignator;
                    expressionStatus.otherTableRef = expressionData.OtherTableRef;
                }

                // CheckExpression returns the tree, possibly rewritten, and records its messages
                // and the transformationsApplied flag on the status object that the following
                // lines read.
                transformedExpressionMetaData =
                    ExpressionParser2.CheckExpression(expressionMetadata, expressionData.FieldType, expressionStatus);

                // Read in both modes. This flag makes callers store the new tree and, in
                // Regenerate mode, save the definition.
                isTransformationApplied = expressionStatus.transformationsApplied;

                if (validatorRunMode == ValidatorMode.Update)
                {
                    if (expressionStatus.ErrorMessages.Any())
                    {
                        foreach (var errorMessage in expressionStatus.ErrorMessages.Where(w =>
                            w.Severity != ErrorMessage.MessageSeverity.Info &&
                            w.Severity != ErrorMessage.MessageSeverity.OK))
                        {
                            if (!CheckSkipMessage(errorMessage))
                            {
                                messageLogs.Add(new MessageLog()
                                {
                                    BORef = tableRef,
                                    BatchMode = BatchModeEnum.MetadataValidator,
                                    MetadataType = metaDataTypeEnum,
                                    MetadataSubType = metadataSubType,
                                    TableName = tableName,
                                    TableIdValue = tableIdValue,
                                    JsonIdValue = jsonIdValue,
                                    ExceptionMessageEnum = GetMessageEnum(errorMessage),
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "name", replacementName},
                                        { "message", errorMessage.UnformattedMessage}
                                    }
                                });
                            }
                        }
                    }

                    // Update mode reports each rewrite as FormulaTransformApplied, giving the
                    // caller's expression text and the new tree printed by ExpressionPrinter, so
                    // the message shows the formula before and after.
                    if (isTransformationApplied)
                    {
                        messageLogs.Add(new MessageLog()
                        {
                            BORef = tableRef,
                            BatchMode = BatchModeEnum.MetadataValidator,
                            MetadataType = metaDataTypeEnum,
                            MetadataSubType = metadataSubType,
                            TableName = tableName,
                            TableIdValue = tableIdValue,
                            JsonIdValue = jsonIdValue,
                            ExceptionMessageEnum = MessageEnum.FormulaTransformApplied,
                            ReplacementValues = new MessageParameters()
                            {
                                { "name", replacementName},
                                { "expression", expressionData.Expression},
                                { "newexpression", ExpressionPrinter.ExpressionToString(transformedExpressionMetaData, sessionContext, null, 80, null)}
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // If CheckExpression throws, the outs keep their defaults and the caller stores
                // nothing. The failure is logged in both modes.
                messageLogs.Add(new MessageLog()
                {
                    BORef = tableRef,
                    BatchMode = BatchModeEnum.MetadataValidator,
                    MetadataType = metaDataTypeEnum,
                    MetadataSubType = metadataSubType,
                    TableName = tableName,
                    TableIdValue = tableIdValue,
                    JsonIdValue = jsonIdValue,
                    ExceptionMessageEnum = MessageEnum.SystemErrorCode,
                    ReplacementValues = new MessageParameters()
                    {
                        { "table", tableRef },
                        { "message", ex.Message + " for id : " + tableIdValue }
                    }
                });
            }

            return messageLogs;
        }

        /// <summary>
        /// Chooses the MessageEnum for a logged parser message. Error severity gives
        /// ValidationFailed and any other logged severity gives ExpressionStatus; then the first
        /// category phrase found in the message overrides either. Example: an error containing "No
        /// relationship from" becomes NoRelationshipInFormula. Matching is case-sensitive, and if a
        /// message holds phrases of two categories, the winner depends on the dictionary's
        /// enumeration order.
        /// </summary>
        private MessageEnum GetMessageEnum(ErrorMessage errorMessage)
        {
            MessageEnum messageEnum = errorMessage.Severity ==
                ErrorMessage.MessageSeverity.Error
                ? MessageEnum.ValidationFailed
                : MessageEnum.ExpressionStatus;

            foreach (KeyValuePair<string, MessageEnum> match in messageCategoryList.Where(w =>
                errorMessage.Message.Contains(w.Key)))
            {
                messageEnum = match.Value;
                // Only the first matching phrase counts; further matches are not examined.
                break;
            }

            return messageEnum;
        }

        /// <summary>
        /// True when the message text contains any skip phrase, which makes both ParseExpression
        /// overloads drop it. Any on an empty list is false, so nothing is skipped before Validate
        /// fills the list.
        /// </summary>
        private bool CheckSkipMessage(ErrorMessage errorMessage)
        {
            return messageCategorySkipList.Any(w => errorMessage.Message.Contains(w));
        }

        /// <summary>
        /// Finds the first parameter table whose TableRef equals tableRef ignoring case, and
        /// returns it with its field dictionary. When none matches, tableMetaData is null,
        /// tableFields is empty, and Update mode adds one ItemNotFound log naming tableRef. Callers
        /// test tableMetaData for null before using the fields.
        /// </summary>
        private List<MessageLog> GetTableFieldsMetaData(ValidatorParams validatorParams, MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableRef, string tableName,
            out TableMetaData tableMetaData, out Dictionary<string, FieldMetaData> tableFields)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();
            // Pre-set to an empty dictionary so the out value is never null, even when no table
            // matches.
            tableFields = new Dictionary<string, FieldMetaData>();

            tableMetaData =
                validatorParams.TableMetaDatas.FirstOrDefault(w =>
                    w.TableRef.Equals(tableRef, StringComparison.InvariantCultureIgnoreCase));
            if (tableMetaData == null)
            {
                if (validatorRunMode == ValidatorMode.Update)
                {
                    messageLogs.Add(new MessageLog()
                    {
                        BORef = tableRef,
                        BatchMode = BatchModeEnum.MetadataValidator,
                        MetadataType = metaDataTypeEnum,
                        MetadataSubType = metadataSubType,
                        TableName = tableName,
                        TableIdValue = tableRef,
                        JsonIdValue = null,
                        ExceptionMessageEnum = MessageEnum.ItemNotFound,
                        ReplacementValues = new MessageParameters()
                        {
                        { "name", tableRef }
                        }
                    });
                }
            }
            else
            {
                // Returns the table's own Fields dictionary, so every lookup a caller makes goes
                // straight to the table's entries.
                tableFields = tableMetaData.Fields;
            }

            return messageLogs;
        }
    }
}
