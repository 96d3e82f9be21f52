/*
 * Finds Required rules on form overrides that a user could never satisfy and turns them off. For
 * each rule override, the form named by its OverrideKey is searched for a control that edits each
 * field whose Required expression may be true. A field with no such control, or one shown by a
 * control whose visibility expression may be false, is collected. Apply writes those fields as
 * true into RequiredDisabled of the writable rule, while Analyze only logs them. All the work
 * shares one Connection, messages come back in the first list, and per-rule exceptions come back
 * in the second.
 */
namespace DataLayer.MetadataPatches
{
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using System;
    using System.Collections.Generic;
    using ISessionContext = global::DataLayer.ISessionContext;

    /// <summary>
    /// Патчи для актуализации метаданных правил для форм.
    /// </summary>
    public static class FormRequireRulePatch
    {
        /// <summary>
        /// Field names that are skipped when they carry a Required rule; they are never disabled or
        /// logged.
        /// </summary>
        private static readonly string[] StandardFields = new string[] { "RecId", "CreatedBy", "LastModBy", "CreatedDateTime", "LastModDateTime" };

        /// <summary>
        /// Метод, отвечающий за применение патча.
        /// </summary>
        /// <param name="sessionContext">Контекст.</param>
        /// <returns>Отчёт о результатах применения патча.</returns>
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            // Apply passes true so that collected fields are written back; Analyze below passes
            // false and only logs.
            return ProcessFormRequiredRules(true, sessionContext, new SimpleLogger());
        }

        /// <summary>
        /// Метод, отвечающий за анализ метаданных.
        /// </summary>
        /// <param name="sessionContext">Контекст.</param>
        /// <param name="logger">Логгер.</param>
        /// <returns>Отчёт.</returns>
        public static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext, SimpleLogger logger)
        {
            return ProcessFormRequiredRules(false, sessionContext, logger);
        }

        private static Tuple<List<string>, List<string>> ProcessFormRequiredRules(bool applyChanges, ISessionContext sessionContext, SimpleLogger logger)
        {
            Tuple<List<string>, List<string>> result = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            // One connection serves every metadata read and write of the run. It is disposed only
            // after the logger messages have been copied.
            using (var connection = new Connection(sessionContext))
            {
                foreach (var ruleMeta in Meta.Readonly.GetAll<IRuleOverrideMetaData>(sessionContext))
                {
                    try
                    {
                        // The logger level carries the table and override key for every message
                        // logged while this rule is processed, and the level is disposed even when
                        // processing throws.
                        using (logger.PushLevel(ruleMeta.TableRef, ruleMeta.OverrideKey))
                        {
                            ProcessRuleMeta(applyChanges, ruleMeta, connection, sessionContext, logger);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing rule is recorded with its full exception text, and the loop
                        // continues with the next rule.
                        result.Item2.Add(e.ToString());
                    }
                }

                // Logger messages are copied only after all rules are processed, so everything the
                // logger holds ends up in the first list, including any messages it held before
                // this call.
                result.Item1.AddRange(logger.Messages);
            }

            return result;
        }

        private static void ProcessRuleMeta(bool applyChanges, IRuleOverrideMetaData ruleMeta, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
        {
            bool hasToChange = false;
            HashSet<string> newDisabledEntries = new HashSet<string>();

            // Rules with no Required entries are left alone: hasToChange stays false and nothing
            // is written.
            if ((ruleMeta.Required != null) && (ruleMeta.Required.Count > 0))
            {
                ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(ruleMeta.TableRef, sessionContext, connection);
                // A missing table, like a missing form below, is logged, and the whole rule is
                // skipped without changes.
                if (tableMeta == null)
                {
                    logger.Log(
                        "Object {0} does not exist, but override rules defined for its form {1}",
                        ruleMeta.TableRef,
                        ruleMeta.OverrideKey);

                    return;
                }

                IFormMetaData formMetadata = Meta.Readonly.Get<IFormMetaData>(ruleMeta.OverrideKey, sessionContext, connection);
                if (formMetadata == null)
                {
                    logger.Log(
                        "Form {0} is missing for {1} object",
                        ruleMeta.OverrideKey,
                        ruleMeta.TableRef);

                    return;
                }

                foreach (var requiredKv in ruleMeta.Required)
                {
                    string fieldName = requiredKv.Key;
                    IExpressionMetaData expr = requiredKv.Value;

                    // это виртуальные поля; у них не должно быть правил, но
                    // на всякий случай (вдруг данные плохие) пропускаем
                    if (Array.IndexOf(StandardFields, fieldName) >= 0)
                    {
                        continue;
                    }

                    // уже отключено на форме, ничего не делаем
                    if (ruleMeta.RequiredDisabled != null
                        && ruleMeta.RequiredDisabled.TryGetValue(fieldName, out bool disabled) && disabled)
                    {
                        continue;
                    }

                    // A field whose Required expression is null or the literal false can never be
                    // required, so it is skipped. A literal true or any non-literal expression
                    // goes on to the form check.
                    if (IsExpressionTrueOrComplex(expr))
                    {
                        using (logger.PushLevel(fieldName))
                        {
                            string editableFieldName = fieldName;

                            // у complex-родителей тоже может быть правило Required, перекинуть его в *_Id
                            if (tableMeta.Fields.TryGetValue(fieldName, out IFieldMetaData fldMeta)
                                && fldMeta.IsComponentIdField())
                            {
                                editableFieldName = fldMeta.ComplexFieldName();
                            }

                            bool fieldExists = false;
                            bool visibilityIssue = false;
                            // Every control is examined and matched on either the rule's field
                            // name or its editable counterpart. One matching control whose
                            // visibility expression is the literal false or non-literal is enough
                            // to flag the field, even if another matching control is always
                            // visible. A null visibility expression never flags a field.
                            foreach (var ctrlKv in formMetadata.Controls)
                            {
                                // A fresh set is built for each control, so fields listed by one
                                // control do not count for the next.
                                HashSet<string> ctrlFields = new HashSet<string>();
                                // The cast requires every control to be the concrete
                                // FormControlMetaData, which provides EditableFields.
                                FormControlMetaData ctrlMeta = (FormControlMetaData)ctrlKv.Value;
                                ctrlMeta.EditableFields(ctrlFields);
                                if (ctrlFields.Contains(fieldName) || ctrlFields.Contains(editableFieldName))
                                {
                                    fieldExists = true;

                                    if (IsExpressionFalseOrComplex(ctrlMeta.VisibleExpression))
                                    {
                                        visibilityIssue = true;
                                    }
                                }
                            }

                            // Example: a field Required by literal true that no control edits is
                            // logged as not present. A field edited only inside a control with a
                            // non-literal visibility expression is logged as a visibility rule.
                            // Both are added to the set to disable.
                            if (!fieldExists || visibilityIssue)
                            {
                                if (!fieldExists)
                                {
                                    logger.Log("Field {0} - not present on a form", fieldName, ruleMeta.OverrideKey);
                                }
                                else if (visibilityIssue)
                                {
                                    logger.Log("Field {0} - visibility rule on a form", fieldName, ruleMeta.OverrideKey);
                                }

                                newDisabledEntries.Add(fieldName);
                                hasToChange = true;
                            }
                        }
                    }
                }
            }

            if (hasToChange)
            {
                // In analyze mode the collected fields are only logged and never written.
                if (applyChanges)
                {
                    // The rule is read again from Meta.Writable, by table and override key, to get
                    // a RuleOverrideMetaData that can be changed and saved. Existing
                    // RequiredDisabled entries are kept, and only the collected fields are set to
                    // true.
                    RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, ruleMeta.TableRef, ruleMeta.OverrideKey, sessionContext, connection);

                    if (rule.RequiredDisabled == null)
                    {
                        rule.RequiredDisabled = new Dictionary<string, bool>();
                    }

                    foreach (string fieldName in newDisabledEntries)
                    {
                        rule.RequiredDisabled[fieldName] = true;
                    }

                    Meta.Writable.Update(rule, sessionContext, connection);
                }
            }
        }

        private static bool IsExpressionTrueOrComplex(IExpressionMetaData expr)
        {
            return IsExpressionValue(expr, false);
        }

        private static bool IsExpressionFalseOrComplex(IExpressionMetaData expr)
        {
            return IsExpressionValue(expr, true);
        }

        /// <summary>
        /// Returns false for a null expression and for a literal whose value equals testFlag, and
        /// true for any other literal and for every non-literal tree. Traced: TrueOrComplex on
        /// literal true compares true with false, finds no match, and returns true; FalseOrComplex
        /// on literal true finds a match and returns false. The value is compared with
        /// object.Equals, so only a boolean equal to testFlag matches.
        /// </summary>
        private static bool IsExpressionValue(IExpressionMetaData expr, bool testFlag)
        {
            if (expr == null)
            {
                return false;
            }

            // если он не LiteralNode, он complex, надо трактовать как возможный true
            if (expr.Tree.Kind == ExpressionMetaData.NodeKind.Literal)
            {
                if (Equals(((ILiteralNode)expr.Tree).Value, testFlag))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
