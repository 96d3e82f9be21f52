/*
 * Fills in the missing FieldType of validation list query conditions, taking it from the data type
 * of the field each condition names. Apply writes the changes, while Analyze only runs the checks
 * and logs them; both go through UpdateValidationListConditionFieldTypes. That method loads every
 * validation list with at least one named, untyped condition, and handles each condition inside a
 * logger level named after the list and the field. Log messages become Item1, and the exception
 * text from each failing condition becomes Item2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.MetadataPatches
{
    // It was decided to drop the list 'condition' and replace it with a single string field (list condition).Thus, the
    // definition format in the QueryList datatype for the queries of a validation list definition has changed.
    // CheckSpec 163835 migrates the old format to the new format at startup. To preserve it's edge-case behaviour,
    // the old migration code has been used to create this code snippet.
    internal static class ValidationListConditionFieldTypePatch
    {
        internal static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            // Uses a fresh logger, so its messages reach the caller only through Item1.
            return UpdateValidationListConditionFieldTypes(true, sessionContext, new SimpleLogger());
        }

        /// <summary>
        /// Passes the caller's logger through, so messages already in it are copied into Item1 as
        /// well.
        /// </summary>
        internal static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext, SimpleLogger logger)
        {
            return UpdateValidationListConditionFieldTypes(false, sessionContext, logger);
        }
    

        private static Tuple<List<string>, List<string>> UpdateValidationListConditionFieldTypes(bool applyChanges, ISessionContext sessionContext, SimpleLogger logger)
        {
            var result = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            using (var readOnlyConnection = new Connection(sessionContext))
            {
                // Keeps only lists with at least one condition that has a field name but no
                // FieldType. The other conditions of such a list are filtered again per condition.
                var validationListDefinitions = Meta.Readonly
                    .GetAll<ValidationListDefinition>(sessionContext, readOnlyConnection)
                    .Where(vl => vl.Query != null && vl.Query.Any(sc => !string.IsNullOrEmpty(sc.FieldName) && sc.FieldType == null));
                foreach (var validationListMeta in validationListDefinitions)
                {
                    for (var i = 0; i < validationListMeta.Query.Count; ++i)
                    {
                        try
                        {
                            // Messages logged inside this block are prefixed as
                            // "ListName/FieldName: …". Disposal pops both levels even if an
                            // exception is thrown.
                            using (logger.PushLevel(validationListMeta.Name, validationListMeta.Query[i].FieldName))
                            {
                                UpdateConditionFieldType(validationListMeta, i, applyChanges, sessionContext, readOnlyConnection, logger);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing condition is recorded, and the loop moves on to the next
                            // condition.
                            result.Item2.Add(e.ToString());
                        }
                    }
                }
            }

            result.Item1.AddRange(logger.Messages);
            return result;
        }

        private static void UpdateConditionFieldType(IValidationListDefinition validationListMeta, int searchConditionIndex, bool applyChanges, ISessionContext sessionContext, IConnection connection, SimpleLogger logger)
        {
            var condition = validationListMeta.Query[searchConditionIndex];
            // Repeats the list filter for each condition, so conditions that already have a type,
            // or have no field name, are skipped.
            if (string.IsNullOrEmpty(condition.FieldName) || condition.FieldType != null)
                return;
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(validationListMeta.TableRef, sessionContext, connection);
            if (tableMeta == null)
            {
                logger.Log("Object \"{0}\" used for validation list \"{1}\" does not exist.", validationListMeta.TableRef, validationListMeta.Name);
                return;
            }
            IFieldMetaData fieldMeta;
            if (!tableMeta.Fields.TryGetValue(condition.FieldName, out fieldMeta))
            {
                logger.Log("Object \"{0}\" used for validation list \"{1}\" does not contain field \"{2}\".", tableMeta.TableName, validationListMeta.Name, condition.FieldName);
                return;
            }
            // Types that map to the expression type "any" are logged and left unset.
            var expressionType = ExpressionParser2.ToExpressionType(fieldMeta.DataType);
            if (string.Equals(expressionType, "any", StringComparison.Ordinal))
            {
                logger.Log("\"any\" is not a valid expression field type.");
                return;
            }

            if (applyChanges)
            {
                // A writable copy is fetched by RecId and saved for each condition, so a list with
                // two untyped conditions is written twice.
                var validationListWritable = Meta.Writable.Get<ValidationListDefinition>(validationListMeta.RecId, sessionContext, connection);
                validationListWritable.Query[searchConditionIndex].FieldType = expressionType;
                Meta.Writable.Update(validationListWritable, sessionContext, connection);
            }
        }
    }
}
