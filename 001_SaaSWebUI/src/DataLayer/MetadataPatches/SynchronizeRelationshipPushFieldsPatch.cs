/*
 * Reconciles the push-field flags on the two sides of each relationship in the stored table
 * definitions. Every definition whose TableRef does not start with Audit_ is deserialized from the
 * raw definitions table. For each relationship that has update fields, the code finds the
 * relationship with the same designer name on the target object and pairs update fields that refer
 * to the same fields from the other side. PreserveUserEdits and PushValueOnlyWhenTargetEmpty are
 * set to true on both entries when either entry has them. Changed definitions are saved through
 * Meta.Writable. Warnings go to Item1 and a run-stopping exception to Item2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using Shared;

namespace DataLayer.MetadataPatches
{
    /// <summary>
    /// The old definition format does not have "PreserveUserEdits" flag, new definition format has that field.
    /// Migration has been consolidated into a single patch instead of doing it multiple times gradually during release period across objects and relationships
    /// </summary>
    internal static class SynchronizeRelationshipPushFieldsPatch
    {
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
            return FixMismatchRelationships(sessionContext, new SimpleLogger());
        }

        private static Tuple<List<string>, List<string>> FixMismatchRelationships(ISessionContext sessionContext, SimpleLogger logger)
        {
            // Item1 collects warnings, each of which skips only the item concerned. Item2 receives
            // the exception text if the whole run stops.
            var result = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            try
            {
                var definitions = GetTableDefinitions(sessionContext);
                // Tracks designer names, so each relationship is reconciled once, from the first
                // table reached. Its counterpart, which has the same designer name on the target
                // table, is skipped later.
                var processedRelationship = new HashSet<string>();
                foreach (var tableDefinition in definitions.Values)
                {
                    var updated = false;
                    foreach (var pair in tableDefinition.Relationships.Where(p => p.Value.UpdateFields != null && p.Value.UpdateFields.Any()))
                    {
                        var relationship = pair.Value;
                        if (!processedRelationship.Add(relationship.DesignerName))
                        {
                            continue;
                        }

                        // The part of the key before the first '.' names the target object; for
                        // example, "Foo.Bar" gives "Foo".
                        var targetObjectName = pair.Key.Split(new[] { '.' })[0];
                        TableMetaData targetObject;
                        if (!definitions.TryGetValue(targetObjectName, out targetObject))
                        {
                            result.Item1.Add($"Definition for {targetObjectName} was not found but is being referred to in {tableDefinition.DesignerName}.Relationships[{pair.Key}].");
                            continue;
                        }

                        RelationshipMetaData relationshipMetaData = null;
                        try
                        {
                            string relationshipName;
                            // Any exception thrown by the lookup is reported as a duplicate
                            // designer name. The cast requires the writable RelationshipMetaData
                            // type.
                            relationshipMetaData = (RelationshipMetaData)targetObject.FindRelationshipByDesignerName(sessionContext, relationship.DesignerName, out relationshipName);
                        }
                        catch
                        {
                            result.Item1.Add($"{targetObject.DesignerName} has duplicate relationship with designer name {relationship.DesignerName}.");
                            continue;
                        }

                        // A target with no matching relationship, or with no update fields, is
                        // left untouched.
                        if (relationshipMetaData?.UpdateFields == null)
                        {
                            continue;
                        }

                        var targetChanged = false;
                        // Makes sure the duplicate-field warning is added only once for each left
                        // field of this relationship.
                        var processedField = new HashSet<string>();
                        // Entries that lack either side are ignored.
                        foreach (var updateField in relationship.UpdateFields.Where(u => u.RightField != null && u.LeftField != null))
                        {
                            try
                            {
                                // Matches target entries whose left and right fields are equal
                                // after ToThisRecord, while both raw strings differ from this
                                // entry's.
                                var fields = relationshipMetaData.UpdateFields.Where(p => p.LeftField.ToThisRecord() == updateField.LeftField.ToThisRecord() && p.RightField.ToThisRecord() == updateField.RightField.ToThisRecord() &&
                                                                                          p.LeftField != updateField.LeftField && p.RightField != updateField.RightField).ToList();
                                if (!fields.Any())
                                {
                                    continue;
                                }

                                // Only the first match is reconciled; any further matches are only
                                // reported.
                                var opField = fields.First();
                                if (fields.Count > 1 && processedField.Add(opField.LeftField))
                                {
                                    result.Item1.Add($"{targetObject.DesignerName} has duplicate update field {opField.LeftField} in relationship {relationship.DesignerName}.");
                                }

                                if (updateField.PreserveUserEdits != opField.PreserveUserEdits)
                                {
                                    // The merge is an OR, so flags only ever turn on. For example,
                                    // if this side is false and the target is true, updated
                                    // becomes true, targetChanged stays unchanged, and both end up
                                    // true.
                                    updated = updated || !updateField.PreserveUserEdits;
                                    targetChanged = targetChanged || !opField.PreserveUserEdits;
                                    updateField.PreserveUserEdits = opField.PreserveUserEdits = updateField.PreserveUserEdits || opField.PreserveUserEdits;
                                }

                                if (updateField.PushValueOnlyWhenTargetEmpty != opField.PushValueOnlyWhenTargetEmpty)
                                {
                                    updated = updated || !updateField.PushValueOnlyWhenTargetEmpty;
                                    targetChanged = targetChanged || !opField.PushValueOnlyWhenTargetEmpty;
                                    updateField.PushValueOnlyWhenTargetEmpty = opField.PushValueOnlyWhenTargetEmpty = updateField.PushValueOnlyWhenTargetEmpty || opField.PushValueOnlyWhenTargetEmpty;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error on one field is recorded, and the loop continues with
                                // the next update field.
                                result.Item1.Add($"An error occurred while processing relationship update-fields in {targetObject.DesignerName}.{relationshipMetaData.DesignerName}: {ex.Message}.");
                            }
                        }

                        if (targetChanged)
                        {
                            // The target object is the same instance held in definitions, so when
                            // that table is visited later the loop still sees these edits.
                            SaveUpdatedTableMetaData(sessionContext, targetObject);
                        }
                    }

                    // The source table is saved once, after all of its relationships have been
                    // processed.
                    if (updated)
                    {
                        SaveUpdatedTableMetaData(sessionContext, tableDefinition);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught per item, such as one from loading the definitions,
                // ends the whole run here.
                result.Item2.Add(ex.ToString());
            }
            return result;
        }

        private static Dictionary<string, TableMetaData> GetTableDefinitions(ISessionContext sessionContext)
        {
            // The using declaration disposes the connection when the method returns, after the
            // query has been fully read.
            using var connection = new Connection(sessionContext);
            var query = new Query { Connection = connection };
            query.AddTable("Bradalin_def_tables");
            query.AddFields("TableRef", "Definition");
            var definitions = new Dictionary<string, TableMetaData>();
            foreach (var record in query)
            {
                var objectName = record.tf["TableRef"].FetchString();
                // Tables whose TableRef starts with Audit_ are excluded from reconciliation.
                if (objectName.StartsWith("Audit_"))
                {
                    continue;
                }
                // Dictionary.Add throws when a TableRef repeats, and that exception ends up in
                // Item2 of the caller.
                definitions.Add(objectName, JsonReadWrite.JsonSerializer.Instance.Deserialize<TableMetaData>(record.tf["Definition"].FetchString()));
            }
            return definitions;
        }

        /// <summary>
        /// Saves the whole definition, including every flag changed on it so far.
        /// </summary>
        private static void SaveUpdatedTableMetaData(ISessionContext sessionContext, TableMetaData definition)
        {
            // Using null for connection to let it decide and let it use the current connection in TxScope.
            Meta.Writable.Update(definition, sessionContext, null);
        }
    }
}
