/*
 * Builds JSON sync messages for operations in an ObjectTransaction, using per-table sync settings
 * looked up in AzureConfiguration.ObjectSyncTypes by table ref. CreateSyncObject produces the
 * message for one op. AddLinkOps and AddReferencedObjects then attach link and reference lists to
 * an entry already held in a shared dictionary keyed by op Id. When they meet a linked or
 * referenced op that has no message yet, they add one, so each op appears at most once.
 * HasChangedRefObjectLinks reports whether any configured reference's own foreign key field was
 * modified.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json.Linq;
using DataLayer.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.ServiceBus
{
    class SyncObjectType
    {
        public class SyncField
        {
            public string Name;
            public string UnoName;
        }

        public string Type;
        public string UnoType;
        public string UniqueKey;
        public string RefContext;
        public Dictionary<string, SyncField> Fields;
        /// <summary>
        /// Keyed by relationship designer name, which is matched against the op's table
        /// relationships and used to pick the referenced type's UnoType and RefContext.
        /// </summary>
        public Dictionary<string, SyncObjectType> ReferencedObjects;

        /// <summary>
        /// Expects the op's table to be configured in ObjectSyncTypes and UniqueKey to name an
        /// entry in Fields.
        /// </summary>
        public static JObject CreateSyncObject(ObjectTransaction.ObjectOp op, ObjectTransaction transaction)
        {
            JObject values = new JObject();

            var syncType = AzureConfiguration.ObjectSyncTypes[op.Table.TableRef];
            var uniqueField = syncType.Fields[syncType.UniqueKey];
            // The unique value is written for every op kind, so deletes also carry it, as a
            // string, or null when the op holds no current value for that field.
            values.Add(new JProperty(uniqueField.UnoName, op.TryGetCurrentValue(uniqueField.Name, out object uniqueValue) ? uniqueValue?.ToString() : null));

            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Update ||
                op.OpKind == ObjectTransaction.ObjectOp.Kind.Create)
            {
                // The unique field is excluded here because it was already added above.
                var syncFields = syncType.Fields.Values.Where(f => f.Name != uniqueField.Name).ToArray();
                foreach (var sf in syncFields)
                {
                    // Related-field references are resolved through the transaction rather than
                    // the op, and are written whether or not they were modified.
                    if (sf.Name.IsRelatedFieldReference())
                    {
                        values.Add(new JProperty(sf.UnoName, transaction.GetNeutralOrCurrentValue(op.Id, sf.Name)?.ToString()));
                    }
                    else if (op.PreservedModifiedFields.Contains(sf.Name) ||
                        (op.OpKind == ObjectTransaction.ObjectOp.Kind.Create && op.Values.ContainsKey(sf.Name)))
                    {
                        values.Add(new JProperty(sf.UnoName, op.GetNeutralOrCurrentValue(sf.Name)?.ToString()));
                    }
                }
            }

            // Id prefers RealId and falls back to the op's own Id.
            return new JObject(
                new JProperty("ObjectType", syncType.UnoType),
                new JProperty("Id", op.RealId ?? op.Id),
                new JProperty("Kind", op.OpKind.ToString()),
                new JProperty("UniqueKey", uniqueField.UnoName),
                new JProperty("Values", values)
             );
        }

        /// <summary>
        /// Requires syncOpsDictionary to already hold op.Id whenever a qualifying link exists,
        /// because that entry is indexed directly below.
        /// </summary>
        public static void AddLinkOps(ObjectTransaction.ObjectOp op, Dictionary<string, JObject> syncOpsDictionary, ObjectTransaction transaction)
        {
            var linkOps = new JArray();
            ObjectTransaction.ObjectOp linkTargetOp = null;
            // TryGetValue in the filter assigns linkTargetOp as a side effect, and the loop body
            // relies on that value for the current link. Links whose target is missing from the
            // transaction, not marked for save, or of an unconfigured table are skipped.
            foreach (var linkOp in op.LinkOps.Where(l => transaction.Ops.TryGetValue(l.TargetId, out linkTargetOp) &&
                linkTargetOp.IsForSave &&
                AzureConfiguration.ObjectSyncTypes.ContainsKey(linkTargetOp.Table.TableRef)))
            {
                if (!syncOpsDictionary.ContainsKey(linkTargetOp.Id))
                {
                    JObject syncLink = CreateSyncObject(linkTargetOp, transaction);
                    syncOpsDictionary.Add(linkTargetOp.Id, syncLink);
                }

                var syncType = AzureConfiguration.ObjectSyncTypes[linkTargetOp.Table.TableRef];
                linkOps.Add(new JObject(
                   new JProperty("Kind", linkOp.OpKind.ToString()),
                   new JProperty("Id", linkTargetOp.RealId ?? linkTargetOp.Id),
                   new JProperty("ObjectType", syncType.UnoType)
                ));
            }

            // The LinkOps property is only added when at least one link qualified.
            if (linkOps.HasValues)
            {
                syncOpsDictionary[op.Id].Add(new JProperty("LinkOps", linkOps));
            }
        }

        public static void AddReferencedObjects(ObjectTransaction.ObjectOp op, Dictionary<string, JObject> syncOpsDictionary, ObjectTransaction transaction)
        {
            var objectType = AzureConfiguration.ObjectSyncTypes[op.Table.TableRef];
            // As in AddLinkOps, op.Id must already have an entry in the dictionary.
            var syncValues = syncOpsDictionary[op.Id];
            var references = new JArray();

            foreach (string refDesignerName in objectType.ReferencedObjects.Keys)
            {
                var r = op.Table.FindRelationshipByDesignerName(transaction.SessionContext, refDesignerName, out string fkTableName);
                if (r != null)
                {
                    // The field reference takes the form "[fkTable]RecId" and is passed by ref, so
                    // the resolve call may rewrite it.
                    string recIdField = $"[{fkTableName}]RecId";
                    var refOp = transaction.ResolveFieldReference(op.Id, ref recIdField);
                    if (refOp != null)
                    {
                        //if refop got upserted by another op, then we need to re-evaluate the link by refop.OpKind != Refer
                        if (refOp.OpKind == ObjectTransaction.ObjectOp.Kind.Refer &&
                            r.ForeignKey != null &&
                            !r.ForeignKey.FKField.IsOtherObjectField())
                        {
                            string fkField = r.ForeignKey.FKField;
                            //as the Ref is only processed if link is changed.
                            if (!op.PreservedModifiedFields.Contains(fkField))
                                continue;
                        }
                        // A referenced op without a message gets one, so it is sent alongside the
                        // referencing op.
                        if (!syncOpsDictionary.ContainsKey(refOp.Id))
                        {
                            syncOpsDictionary.Add(refOp.Id, CreateSyncObject(refOp, transaction));
                        }

                        SyncObjectType refSyncObjectType = objectType.ReferencedObjects[refDesignerName];
                        references.Add(new JObject(
                            new JProperty("ObjectType", refSyncObjectType.UnoType),
                            new JProperty("Id", refOp.RealId ?? refOp.Id),
                            new JProperty("ReferenceContext", refSyncObjectType.RefContext)));
                    }
                }
            }

            // The ObjectRefs property is added only when at least one reference resolved.
            if (references.HasValues)
            {
                syncValues.Add(new JProperty("ObjectRefs", references));
            }
        }

        /// <summary>
        /// Applies the same test that AddReferencedObjects uses to skip Refer ops. It returns true
        /// as soon as one configured relationship's own FK field (not an other-object field) is in
        /// PreservedModifiedFields, and false when no references are configured or none match.
        /// </summary>
        public static bool HasChangedRefObjectLinks(ObjectTransaction.ObjectOp op, ObjectTransaction transaction)
        {
            var syncType = AzureConfiguration.ObjectSyncTypes[op.Table.TableRef];
            if (!syncType.ReferencedObjects.Any())
                return false;

            foreach (string refDesignerName in syncType.ReferencedObjects.Keys)
            {
                var r = op.Table.FindRelationshipByDesignerName(transaction.SessionContext, refDesignerName, out string fkTableName);
                if (r?.ForeignKey != null && 
                    !r.ForeignKey.FKField.IsOtherObjectField() && 
                    op.PreservedModifiedFields.Contains(r.ForeignKey.FKField))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
