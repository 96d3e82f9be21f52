/*
 * Checks that each relationship of a table agrees with its counterpart on the related ("down")
 * table and collects a MessageLog for each disagreement. The counterpart is found by DesignerName
 * among the down table's relationships, or else through FindRelationship by Tag. It is then
 * compared property by property. Some properties must be equal: Binding, Implementation,
 * LinkTableName, FullTextSearchIndex, and the update-field flags. Others must be crossed over:
 * Here/There cardinality and required flags, or compared after MirrorFieldRef, as with condition
 * field refs and foreign-key fields. Self-referencing relationships skip the cardinality,
 * direction, foreign-key and update-field checks. A relationship whose down table or counterpart
 * cannot be found is reported and then skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R0;
using ServiceManager.Server;
using ServiceManager.Shared.LogMessages;

namespace DataLayer
{
    /// <summary>
    /// For checking Extended Meta definition. This is needs to be exchanged by one defined by MetaDataService.
    /// </summary>
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// Builds a fresh list per call. Every message uses the same message type, subtype and
        /// TableName literal, keyed to this table and the relationship's DesignerName. Only the
        /// message id and its numbered parameters differ.
        /// </summary>
        private List<MessageLog> CheckRelationshipsSymmetric(ISessionContext context, ITableMetaData tableMetaData)
        {
            List<MessageLog> messageLogs = new List<MessageLog>();
            // tableName is used both as the message BORef and to detect self-references: when it
            // equals tableRefDown, several checks below are skipped.
            string tableName = tableMetaData.TableRef;
            foreach (KeyValuePair<string, IRelationshipMetaData> relUp in tableMetaData.Relationships)
            {
                string tagUp = relUp.Key;
                IRelationshipMetaData rel = relUp.Value;
                // The related table's reference comes from the relationship key, not from
                // DesignerName or Tag, which are used later to find the counterpart.
                string tableRefDown = TableExtension.TableRefFromRelationshipKey(tagUp);

                // _converterContext takes precedence over the caller's context when it is set, as
                // in the field checks.
                ITableMetaData tableMetaDataDown = Meta.Readonly.Get<ITableMetaData>(tableRefDown, _converterContext ?? context);
                // A missing down table leaves nothing to compare against. The error reports the
                // DesignerName, the resolved table reference and the raw key, and the loop moves
                // on to the next relationship.
                if (tableMetaDataDown is null)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipInvalidKey
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", tagUp }
                    };
                    messageLogs.Add(messageLog);
                    continue;
                }
                //Check that TableDown has symmetric Relationship
                ITableMetaData tableDown = tableMetaDataDown;

                // Where is evaluated lazily, so the Any, Count and First calls below each
                // enumerate the down table's relationships again.
                IEnumerable<IRelationshipMetaData> relationshipsDown = tableDown.Relationships.Values.Where(
                    r => r.DesignerName == rel.DesignerName);

                if (!relationshipsDown.Any())
                {
                    // No relationship on the down table has this DesignerName. The checks
                    // continue, because a counterpart may still be found by Tag below.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipDesignerNameDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.DesignerName }
                    };
                    messageLogs.Add(messageLog);
                }
                else if (relationshipsDown.Count() > 1)
                {
                    // More than one down relationship shares this DesignerName. It is reported,
                    // and the Tag lookup then decides which one is compared.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipDuplicateDesignerName
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.DesignerName }
                    };

                    messageLogs.Add(messageLog);
                }
                // The Tag lookup always runs, so a relationship whose single DesignerName match
                // exists but whose Tag lookup fails gets the Tag message. The comparisons then
                // still use the DesignerName match.
                IRelationshipMetaData downRelationship = tableMetaData.FindRelationship(context, tableDown, rel.Tag);
                if (downRelationship is null)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum =  MessageEnum.PairedRelationshipTagDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.Tag }
                    };
                    messageLogs.Add(messageLog);
                }
                
                // This selects the counterpart. Exactly one DesignerName match wins. With zero or
                // several matches, the Tag lookup result is used. If that is also null, the
                // relationship is skipped. For example, two DesignerName matches and a found Tag
                // lookup compare against the Tag result.
                IRelationshipMetaData downRelationshipStar;
                if (relationshipsDown.Count() == 1)
                    downRelationshipStar = relationshipsDown.First();
                else if (downRelationship is null)
                    continue;
                else
                    downRelationshipStar = downRelationship;

                // Binding must be identical on both sides. The differing values are reported as
                // parameters 2 and 3.
                if (rel.Binding != downRelationshipStar.Binding)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipBindingDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.Binding },
                        { "3", downRelationshipStar.Binding }
                    };
                    
                    messageLogs.Add(messageLog);
                }

                //Check that Implementation are equal
                if (rel.Implementation != downRelationshipStar.Implementation)
                {
                    // Both sides must use the same implementation kind. Otherwise one side could,
                    // for instance, be stored through a link table while the other is not.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum =  MessageEnum.PairedRelationshipImplementationDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.Implementation },
                        { "3", downRelationshipStar.Implementation }
                    };
                    
                    messageLogs.Add(messageLog);
                }

                //Check that LinkTables are equal
                if (rel.LinkTableName != downRelationshipStar.LinkTableName)
                {
                    // A link table is shared by both ends, so its name must match exactly on both
                    // relationships.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipLinkTableNameDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.LinkTableName },
                        { "3", downRelationshipStar.LinkTableName }
                    };
                    
                    messageLogs.Add(messageLog);
                }

                //Check that cardinalites are symmetric
                if ((rel.ThereCardinality != downRelationshipStar.HereCardinality ||
                    rel.HereCardinality != downRelationshipStar.ThereCardinality) && 
                    tableName != tableRefDown)
                {
                    // Cardinalities are compared crosswise. If this side has Here = A and There =
                    // B, the counterpart must have Here = B and There = A. Self-references are
                    // exempt because then both ends are the same table.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipCardinalityDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableName }, 
                        { "2", tableRefDown }, 
                        { "3", rel.HereCardinality }, 
                        { "4", downRelationshipStar.HereCardinality }, 
                        { "5", rel.ThereCardinality }, 
                        { "6", downRelationshipStar.ThereCardinality }
                    };
                    
                    messageLogs.Add(messageLog);
                }

                // Check that required are symmetric
                if (rel.ThereRequired != downRelationshipStar.HereRequired)
                {
                    // Required flags are crossed the same way: this side's ThereRequired must
                    // equal the counterpart's HereRequired. Each mismatched direction gets its own
                    // message.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipThereRequiredDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.ThereRequired },
                        { "3", downRelationshipStar.HereRequired }
                    };
                    
                    messageLogs.Add(messageLog);
                }
                // This is the reverse pairing of the check above. Unlike the cardinality check,
                // neither required check exempts self-references.
                if (rel.HereRequired != downRelationshipStar.ThereRequired)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipHereRequiredDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown },
                        { "2", rel.HereRequired },
                        { "3", downRelationshipStar.ThereRequired }
                    };
                    messageLogs.Add(messageLog);
                }

                // Check that FullTextSearchIndex are equal
                if (rel.FullTextSearchIndex != downRelationshipStar.FullTextSearchIndex)
                {
                    // FullTextSearchIndex must be identical on both sides. Only the relationship
                    // and the down table are reported, not the two values.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipFullTextSearchIndexDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown }
                    };
                    
                    messageLogs.Add(messageLog);
                }

                //Check that  linktables have hereCardinality ==1 or thereCardinality ==1
                if (rel.Implementation == RelationshipImplementation.LinkTable)
                {
                    // For a link-table relationship, each side's cardinality is checked separately
                    // against ZeroOne. A relationship with neither side ZeroOne therefore gets two
                    // messages.
                    if (rel.HereCardinality != RelationshipCardinality.ZeroOne)
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum = MessageEnum.PairedRelationshipLinkTableHereCardinality
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.HereCardinality }
                        };

                        messageLogs.Add(messageLog);
                    }

                    if (rel.ThereCardinality != RelationshipCardinality.ZeroOne)
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum = MessageEnum.PairedRelationshipLinkTableThereCardinality
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.ThereCardinality }
                        };

                        messageLogs.Add(messageLog);
                    }
                }
                else if (rel.Implementation == RelationshipImplementation.Within && rel.HereCardinality == RelationshipCardinality.ZeroOne && tableName != tableRefDown && rel.Direction == RelationshipDirection.Same)
                {
                    // This applies to a Within relationship between two different tables whose
                    // Here cardinality is ZeroOne: it is rejected when its Direction is Same.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipInvalidDirection
                    };
                        messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", rel.Direction }, 
                        { "2", tableName }, 
                        { "3", tableRefDown }
                    };
                    messageLogs.Add(messageLog);
                }

// Check that directions are symmetric
                if (rel.Direction == downRelationshipStar.Direction && tableName != tableRefDown)
                {
                    // Between two different tables, the counterpart must not have the same
                    // Direction. Self-references are exempt.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipSameDirection
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableName }, 
                        { "2", tableRefDown }
                    };
                    messageLogs.Add(messageLog);
                }
                                
                // This flags a condition that exists on only one side. When both are null nothing
                // is compared; when both exist, the field refs are compared below.
                if (rel.Condition is null && downRelationshipStar.Condition != null ||
                    rel.Condition != null && downRelationshipStar.Condition is null)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipConditionDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown }
                    };
                    messageLogs.Add(messageLog);
                }
                // Field refs are paired by index. Only indexes of this side's list are visited, so
                // extra refs on the counterpart are not reported here.
                if (rel.Condition != null && downRelationshipStar.Condition != null)
                {
                    for (int j = 0; j < rel.Condition.FieldRefs.Count; j++)
                    {
                        string f = rel.Condition.FieldRefs[j];
                        if (downRelationshipStar.Condition.FieldRefs.Count <= j)
                        {
                            // Each index missing on the counterpart adds one message. For example,
                            // three refs here and one there produce two FieldsLess messages, for
                            // indexes 1 and 2.
                            MessageLog messageLog = new MessageLog
                            {
                                BORef = tableName,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = rel.DesignerName,
                                ExceptionMessageEnum = MessageEnum.PairedRelationshipConditionFieldsLess
                            };
                            messageLog.ReplacementValues = new MessageParameters
                            {
                                { "0", rel.DesignerName },
                                { "1", tableRefDown }
                            };
                            messageLogs.Add(messageLog);
                        }
                        else
                        {
                            string fieldRefDown = downRelationshipStar.Condition.FieldRefs[j];
                            // The ref at the same index must equal the counterpart's ref after
                            // MirrorFieldRef, ignoring case. The index, both refs and the down
                            // table are reported.
                            if (!f.Equals(fieldRefDown.MirrorFieldRef(), StringComparison.OrdinalIgnoreCase))
                            {
                                MessageLog messageLog = new MessageLog
                                {
                                    BORef = tableName,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = rel.DesignerName,
                                    ExceptionMessageEnum = MessageEnum.PairedRelationshipConditionFieldsReversDiffer
                                };
                                messageLog.ReplacementValues = new MessageParameters
                                {
                                    { "0", rel.DesignerName },
                                    { "1", j },
                                    { "2", f },
                                    { "3", fieldRefDown },
                                    { "4", tableRefDown }
                                };
                                messageLogs.Add(messageLog);
                            }
                        }
                    }
                }

                // For a self-referencing relationship, the foreign-key and update-field checks are
                // skipped, and the loop moves on to the next relationship.
                if (tableName == tableRefDown) continue;
               
                // The two one-sided foreign-key cases use different message ids, so the text can
                // tell which side lacks the key.
                if (rel.ForeignKey != null && downRelationshipStar.ForeignKey is null)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipForeignKeyDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown }
                    };
                    messageLogs.Add(messageLog);
                }
                if (rel.ForeignKey is null && downRelationshipStar.ForeignKey != null)
                {
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipRelatedForeignKeyDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown }
                    };
                    
                    messageLogs.Add(messageLog);
                }
                if (rel.ForeignKey != null &&
                    downRelationshipStar.ForeignKey != null)
                {
                    // Both FKField values null passes. One null fails. When both are set, this
                    // side's value must equal the counterpart's value after MirrorFieldRef,
                    // ignoring case.
                    if (rel.ForeignKey.FKField != null && downRelationshipStar.ForeignKey.FKField is null ||
                        rel.ForeignKey.FKField is null && downRelationshipStar.ForeignKey.FKField != null ||
                        (
                            rel.ForeignKey.FKField != null && downRelationshipStar.ForeignKey.FKField != null &&
                            !rel.ForeignKey.FKField.Equals(downRelationshipStar.ForeignKey.FKField.MirrorFieldRef(),
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum =MessageEnum.PairedRelationshipForeignKeyFKFieldReversDiffer
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.ForeignKey.FKField },
                            { "2", downRelationshipStar.ForeignKey.FKField },
                            { "3", tableRefDown }
                        };
                        messageLogs.Add(messageLog);
                    }
                    
                    // This rule holds on this side alone: a set PKField must be "RecId" or the
                    // MirrorFieldRef form of "RecId", ignoring case. A null PKField passes.
                    if (rel.ForeignKey.PKField != null && 
                        !rel.ForeignKey.PKField.Equals("RecId", StringComparison.OrdinalIgnoreCase) &&
                        !rel.ForeignKey.PKField.Equals("RecId".MirrorFieldRef(), StringComparison.OrdinalIgnoreCase))
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum = MessageEnum.PairedRelationshipForeignKeyPKFieldNotRecId
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.ForeignKey.PKField }
                        };
                        messageLogs.Add(messageLog);
                    }
                    // PKField follows the same null and mirror rules as FKField, and is compared
                    // against the counterpart's mirrored PKField.
                    if (rel.ForeignKey.PKField != null && downRelationshipStar.ForeignKey.PKField is null || 
                        rel.ForeignKey.PKField is null && downRelationshipStar.ForeignKey.PKField != null ||
                        (
                            rel.ForeignKey.PKField != null && downRelationshipStar.ForeignKey.PKField != null &&
                            !rel.ForeignKey.PKField.Equals(downRelationshipStar.ForeignKey.PKField.MirrorFieldRef(),
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum = MessageEnum.PairedRelationshipForeignKeyPKFieldReversDiffer
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.ForeignKey.PKField },
                            { "2", downRelationshipStar.ForeignKey.PKField },
                            { "3", tableRefDown }
                        };
                        messageLogs.Add(messageLog);
                    }

                    // FKCategoryField follows the same pattern. It passes when both are null, or
                    // when both are set and equal after mirroring, ignoring case.
                    if (rel.ForeignKey.FKCategoryField != null && 
                        downRelationshipStar.ForeignKey.FKCategoryField is null || 
                        rel.ForeignKey.FKCategoryField is null && 
                        downRelationshipStar.ForeignKey.FKCategoryField != null ||
                        (
                            rel.ForeignKey.FKCategoryField != null && 
                            downRelationshipStar.ForeignKey.FKCategoryField != null &&
                            !rel.ForeignKey.FKCategoryField.Equals(
                                downRelationshipStar.ForeignKey.FKCategoryField.MirrorFieldRef(),
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageLog messageLog = new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = rel.DesignerName,
                            ExceptionMessageEnum =MessageEnum.PairedRelationshipForeignKeyCategoryFieldReversDiffer
                        };
                        messageLog.ReplacementValues = new MessageParameters
                        {
                            { "0", rel.DesignerName },
                            { "1", rel.ForeignKey.FKCategoryField },
                            { "2", downRelationshipStar.ForeignKey.FKCategoryField },
                            { "3", tableRefDown }
                        };
                            
                        messageLogs.Add(messageLog);
                    }
                }
                
                //Check that are UpdateFields equal
                if (rel.UpdateFields is null && downRelationshipStar.UpdateFields != null ||
                    rel.UpdateFields != null && downRelationshipStar.UpdateFields is null)
                {
                    // This flags update fields that exist on only one side. Both null passes
                    // silently.
                    MessageLog messageLog = new MessageLog
                    {
                        BORef = tableName,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = rel.DesignerName,
                        ExceptionMessageEnum = MessageEnum.PairedRelationshipUpdateFieldsDiffer
                    };
                    messageLog.ReplacementValues = new MessageParameters
                    {
                        { "0", rel.DesignerName },
                        { "1", tableRefDown }
                    };

                    messageLogs.Add(messageLog);
                }

                if (rel.UpdateFields != null && downRelationshipStar.UpdateFields != null)
                {
                    // Update pairs are matched by index, and only this side's count is iterated.
                    // Extra pairs on the counterpart do not produce messages here.
                    for (int j = 0; j < rel.UpdateFields.Count; j++)
                    {
                        IRelationshipUpdateFields updateFields = rel.UpdateFields[j];
                        if (downRelationshipStar.UpdateFields.Count <= j)
                        {
                            // Each index of this side that the counterpart lacks adds one
                            // UpdateFieldsLess message.
                            MessageLog messageLog = new MessageLog
                            {
                                BORef = tableName,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = rel.DesignerName,
                                ExceptionMessageEnum =  MessageEnum.PairedRelationshipUpdateFieldsLess
                            };
                            messageLog.ReplacementValues = new MessageParameters
                            {
                                { "0", rel.DesignerName },
                                { "1", tableRefDown }
                            };
                            
                            messageLogs.Add(messageLog);
                        }
                        else
                        {
                            IRelationshipUpdateFields updateFieldsDown = downRelationshipStar.UpdateFields[j];
                            // Only left fields with the "(other)" prefix are compared. The seven
                            // characters removed by Substring(7) are exactly the length of
                            // "(other)". For example, "(other)Code" matches a counterpart
                            // LeftField of "Code". The != comparison is case-sensitive. Unprefixed
                            // left fields are not compared.
                            if (updateFields.LeftField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                            {
                                string fieldRefDown = updateFieldsDown.LeftField;
                                if (updateFields.LeftField.Substring(7) != fieldRefDown)
                                {
                                    MessageLog messageLog = new MessageLog
                                    {
                                        BORef = tableName,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Table,
                                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                                        TableName = "Bradalin_def_tables",
                                        TableIdValue = tableMetaData.TableRef,
                                        JsonIdValue = rel.DesignerName,
                                        ExceptionMessageEnum = MessageEnum.PairedRelationshipUpdateFieldsLeftDiffer
                                    };
                                    messageLog.ReplacementValues = new MessageParameters
                                    {
                                        { "0", rel.DesignerName },
                                        { "1", j },
                                        { "2", updateFields.LeftField },
                                        { "3", fieldRefDown },
                                        { "4", tableRefDown }
                                    };
                                    
                                    messageLogs.Add(messageLog);
                                }
                            }
                            // Right fields follow the same prefix rule, with a null guard because
                            // a pair may use RightValue instead of RightField.
                            if (updateFields.RightField != null && updateFields.RightField.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                            {
                                string fieldRefDown = updateFieldsDown.RightField;
                                if (updateFields.RightField.Substring(7) != fieldRefDown)
                                {
                                    MessageLog messageLog = new MessageLog
                                    {
                                        BORef = tableName,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Table,
                                        MetadataSubType =  MetadataSubTypeEnum.Relationships,
                                        TableName = "Bradalin_def_tables",
                                        TableIdValue = tableMetaData.TableRef,
                                        JsonIdValue = rel.DesignerName,
                                        ExceptionMessageEnum =MessageEnum.PairedRelationshipUpdateFieldsRightDiffer
                                    };
                                    messageLog.ReplacementValues = new MessageParameters
                                    {
                                        { "0", rel.DesignerName },
                                        { "1", j },
                                        { "2", updateFields.RightField },
                                        { "3", fieldRefDown },
                                        { "4", tableRefDown }
                                    };
                                    messageLogs.Add(messageLog);
                                }
                            }
                            // PushValueOnlyWhenTargetEmpty must be equal on pairs with the same
                            // index. Both values are reported.
                            if (updateFields.PushValueOnlyWhenTargetEmpty != updateFieldsDown.PushValueOnlyWhenTargetEmpty)
                            {
                                MessageLog messageLog = new MessageLog
                                {
                                    BORef = tableName,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType =  MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = rel.DesignerName,
                                    ExceptionMessageEnum = MessageEnum.PairedRelationshipUpdateFieldsWhenEmptyDiffer
                                };
                                messageLog.ReplacementValues = new MessageParameters
                                {
                                    { "0", rel.DesignerName },
                                    { "1", j },
                                    { "2", updateFields.PushValueOnlyWhenTargetEmpty },
                                    { "3", updateFieldsDown.PushValueOnlyWhenTargetEmpty },
                                    { "4", tableRefDown }
                                };
                                messageLogs.Add(messageLog);
                            }
                            // PreserveUserEdits must also be equal per index, and the mismatch
                            // message lists both values.
                            if (updateFields.PreserveUserEdits != updateFieldsDown.PreserveUserEdits)
                            {
                                MessageLog messageLog = new MessageLog
                                {
                                    BORef = tableName,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = rel.DesignerName,
                                    ExceptionMessageEnum =  MessageEnum.PairedRelationshipUpdateFieldsPreserveEditsDiffer
                                };
                                messageLog.ReplacementValues = new MessageParameters
                                {
                                    { "0", rel.DesignerName },
                                    { "1", j },
                                    { "2", updateFields.PreserveUserEdits },
                                    { "3", updateFieldsDown.PreserveUserEdits },
                                    { "4", tableRefDown }
                                };
                                messageLogs.Add(messageLog);
                            }
                        }
                    }
                }
            }
            // Returns messages from every relationship processed. Relationships skipped by
            // continue add only the messages raised before the skip.
            return messageLogs;
        }
    
    }

}
