/*
 * Validates the fields that each relationship of a table refers to and collects a MessageLog for
 * every problem found. For each relationship, the related table is resolved from the relationship
 * key. The condition expression is handed to CheckExpression. Each update-field pair and each
 * foreign-key field is then looked up with CheckTableFieldExists. A field name starting with
 * "(other)" is looked up in the related table with the prefix removed; any other name is looked up
 * in the table being validated. Relationships whose related table cannot be loaded are skipped
 * without a message. The method returns the accumulated list, which is empty when no check fails.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// Returns a new list on each call. The order of messages follows the enumeration order of
        /// tableMetaData.Relationships, and within one relationship the order of the checks below.
        /// An empty result means no check below produced a message.
        /// </summary>
        private List<MessageLog> CheckRelationshipsFields(ISessionContext context, ITableMetaData tableMetaData)
        {
            var messages = new List<MessageLog>();
            // The dictionary key encodes the related table and is only used to resolve it. The
            // value supplies DesignerName, Condition, UpdateFields, Implementation and ForeignKey.
            foreach (var item in tableMetaData.Relationships)
            {
                var designerName = item.Key;
                var relationship = item.Value;

                // check Condition LinkExpression
                var tableRefOther = TableExtension.TableRefFromRelationshipKey(designerName);
                // _converterContext is used when it is set; otherwise the caller's context is
                // used. When the related table is not found, the whole relationship is skipped: no
                // condition, update-field or foreign-key check runs and no message records the
                // missing table.
                var tableMetaDataOther = Meta.Readonly.Get<ITableMetaData>(tableRefOther, _converterContext ?? context);
                if (tableMetaDataOther == null)
                    continue;

                // This log is built as a template for CheckExpression rather than added to
                // messages. It carries the invalid-condition message id and the relationship's
                // DesignerName as placeholder "0".
                var LogForimmaginary1 = new MessageLog
                {
                    BORef = tableMetaData.TableRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Table,
                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                    TableName = "Bradalin_def_tables",
                    TableIdValue = tableMetaData.TableRef,
                    JsonIdValue = relationship.DesignerName,
                    ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidCondition
                };
                    
LogForimmaginary1.ReplacementValues = new MessageParameters
                    {
                        {"0", relationship.DesignerName}
                    };
                    


                // Both the table being validated and the related table are passed, with the
                // caller's context. This method adds nothing to messages from this call, and its
                // return value is not used.
                CheckExpression(tableMetaData, relationship.Condition, LogForimmaginary1, tableMetaDataOther, context);

                // check UpdateFields
                if (relationship.UpdateFields != null)
                {
                    // Each update pair is checked on its own and can add up to three messages: one
                    // for the left side (bad name or missing), one for the right field/value
                    // combination, and one for a bad right field name.
                    foreach (var update in relationship.UpdateFields)
                    {
                        // The lookup table starts as the table being validated for every pair, and
                        // is switched to the related table only when the left field carries the
                        // "(other)" prefix.
                        var tableMetaData1 = tableMetaData;
                        var leftField = update.LeftField;
                        if (leftField != null)
                        {
                            // The prefix test ignores case. For example, "(OTHER)Code" loses its
                            // seven prefix characters and becomes "Code", which is then looked up
                            // in the related table.
                            if (leftField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                            {
                                leftField = leftField.Substring("(other)".Length);
                                tableMetaData1 = tableMetaDataOther;
                            }
                            // A null or empty return means the field was found. Any other string
                            // is treated as the error text and passed on as placeholder "2".
                            var error = CheckTableFieldExists(tableMetaData1, leftField, false, context);
                            if (!string.IsNullOrEmpty(error))
                            {
                                var LogForimmaginary2 = new MessageLog
                                {
                                    BORef = tableMetaData.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = relationship.DesignerName,
                                    ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldInvalidLeft
                                };
                                    
// Placeholder "1" uses update.LeftField as configured, including any "(other)" prefix, not the
// stripped name that was looked up.
LogForimmaginary2.ReplacementValues = new MessageParameters
                                    {
                                        {"0", relationship.DesignerName},
                                        {"1", update.LeftField},
                                        {"2", error}
                                    };
                                    
                                    
                                messages.Add(LogForimmaginary2);
                            }
                        }
                        else
                        {
                            // A pair without a left field cannot be looked up, so it gets its own
                            // message id and only the DesignerName as a parameter.
                            var LogForimmaginary3 = new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = relationship.DesignerName,
                                ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldLeftUpdate
                            };
                                
LogForimmaginary3.ReplacementValues = new MessageParameters
                                {
                                    {"0", relationship.DesignerName}
                                };
                                
                                
                            messages.Add(LogForimmaginary3);
                        }
                        // Exactly one of RightField and RightValue must be set. For example, both
                        // null gives this message, and RightField "Code" with RightValue "1" also
                        // gives it. RightField alone or RightValue alone passes.
                        if ((update.RightField == null && update.RightValue == null) || (update.RightField != null && update.RightValue != null))
                        {
                            var LogForimmaginary4 = new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = relationship.DesignerName,
                                ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldRightUpdate2
                            };
                                
// When both right values are null, placeholder "1" is null.
LogForimmaginary4.ReplacementValues = new MessageParameters
                                {
                                    {"0", relationship.DesignerName},
                                    {"1", update.RightField}
                                };
                                
                                
                            messages.Add(LogForimmaginary4);
                        }
                        // This resets the lookup table because the left side may have switched it
                        // to the related table. Without the reset, an unprefixed right field after
                        // an "(other)" left field would be looked up in the wrong table.
                        tableMetaData1 = tableMetaData;
                        var rightField = update.RightField;
                        // RightField is only looked up when present. A pair using RightValue has
                        // no field to resolve here.
                        if (rightField != null)
                        {
                            if (rightField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                            {
                                rightField = rightField.Substring("(other)".Length);
                                tableMetaData1 = tableMetaDataOther;
                            }
                            // This uses the same lookup as the left side. A failure gets its own
                            // message id, and the configured RightField, with any prefix, is
                            // placeholder "1".
                            var error = CheckTableFieldExists(tableMetaData1, rightField, false, context);
                            if (!string.IsNullOrEmpty(error))
                            {
                                var LogForimmaginary5 = new MessageLog
                                {
                                    BORef = tableMetaData.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = relationship.DesignerName,
                                    ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldRightUpdate
                                };
                                    
LogForimmaginary5.ReplacementValues = new MessageParameters
                                    {
                                        {"0", relationship.DesignerName},
                                        {"1", update.RightField},
                                        {"2", error}
                                    };
                                    
                                    
                                messages.Add(LogForimmaginary5);
                            }
                        }
                    }
                }
                // check Foreign key
                if (relationship.Implementation == RelationshipImplementation.None && relationship.ForeignKey == null)
                {
                    // A relationship whose Implementation is None must describe its link through a
                    // ForeignKey. If it has neither, this message is added.
                    var LogForimmaginary6 = new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = relationship.DesignerName,
                        ExceptionMessageEnum = MessageEnum.RelationshipImplementationInvalid
                    };
                        
LogForimmaginary6.ReplacementValues = new MessageParameters
                        {
                            {"0", relationship.DesignerName}
                        };
                        
                        
                    messages.Add(LogForimmaginary6);
                }

                // Each of the three foreign-key fields is checked only when it is non-empty. A
                // null or empty field is skipped without a message.
                if (relationship.ForeignKey != null)
                {
                    var foreignKey = relationship.ForeignKey;
                    if (!string.IsNullOrEmpty(foreignKey.FKCategoryField))
                    {
                        var tableMetaData1 = tableMetaData;
                        var fkCategoryField = foreignKey.FKCategoryField;
                        if (fkCategoryField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                        {
                            fkCategoryField = fkCategoryField.Substring("(other)".Length);
                            tableMetaData1 = tableMetaDataOther;
                        }
                        // Unlike the update-field messages, the foreign-key messages report the
                        // name with the prefix stripped, as it was looked up.
                        var error = CheckTableFieldExists(tableMetaData1, fkCategoryField, false, context);
                        if (!string.IsNullOrEmpty(error))
                        {
                            var LogForimmaginary7 = new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = relationship.DesignerName,
                                ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldInvalidForeignKey
                            };
                                
LogForimmaginary7.ReplacementValues = new MessageParameters
                                {
                                    {"0", relationship.DesignerName},
                                    {"1", fkCategoryField},
                                    {"2", error}
                                };
                                
                                
                            messages.Add(LogForimmaginary7);
                        }
                    }
                    if (!string.IsNullOrEmpty(foreignKey.FKField))
                    {
                        var tableMetaData1 = tableMetaData;
                        bool isOtherTableField = false;
                        // isOtherTableField records which table the FK field belongs to, for the
                        // extended lookup call below.
                        var fkField = foreignKey.FKField;
                        if (fkField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                        {
                            fkField = fkField.Substring("(other)".Length);
                            tableMetaData1 = tableMetaDataOther;
                            isOtherTableField = true;
                        }
                        // Only the FK field lookup passes the two extra arguments: true, and the
                        // table that owns the field. That table is the related table when the name
                        // had the "(other)" prefix, which is the same table as tableMetaData1.
                        var error = CheckTableFieldExists(tableMetaData1, fkField, false, context, true, isOtherTableField ? tableMetaDataOther : tableMetaData);
                        if (!string.IsNullOrEmpty(error))
                        {
                            var LogForimmaginary8 = new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = relationship.DesignerName,
                                ExceptionMessageEnum = MessageEnum.PairedRelationshipForeignKeyInvalid
                            };
                                
// A failed FK field lookup is reported under the paired-relationship foreign-key message id, with
// the stripped field name and the error text.
LogForimmaginary8.ReplacementValues = new MessageParameters
                                {
                                    {"0", relationship.DesignerName},
                                    {"1", fkField},
                                    {"2", error}
                                };
                                
                                
                            messages.Add(LogForimmaginary8);
                        }
                    }
                    if (!string.IsNullOrEmpty(foreignKey.PKField))
                    {
                        var tableMetaData1 = tableMetaData;
                        var pkField = foreignKey.PKField;
                        if (pkField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                        {
                            pkField = pkField.Substring("(other)".Length);
                            tableMetaData1 = tableMetaDataOther;
                        }
                        // The PK field is resolved the same way as the category field. A failure
                        // is reported with the CheckRelationshipsFieldForeignKey id.
                        var error = CheckTableFieldExists(tableMetaData1, pkField, false, context);
                        if (!string.IsNullOrEmpty(error))
                        {
                            var LogForimmaginary9 = new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = relationship.DesignerName,
                                ExceptionMessageEnum = MessageEnum.CheckRelationshipsFieldForeignKey
                            };
                                
LogForimmaginary9.ReplacementValues = new MessageParameters
                                {
                                    {"0", relationship.DesignerName},
                                    {"1", pkField},
                                    {"2", error}
                                };
                                
                                
                            messages.Add(LogForimmaginary9);
                        }
                    }
                }
            }
            // Messages from all relationships are returned together. Skipped relationships
            // contribute nothing.
            return messages;
        }
    }
}
