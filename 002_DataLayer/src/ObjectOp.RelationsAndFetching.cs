/*
 * Part of ObjectOp, the operation on one object inside an ObjectTransaction. It covers
 * relationship push fields, auto-linking from fields, bookkeeping of related object ids, and
 * loading database values into the op's field values. Loading runs in two steps: the Ensure
 * methods lazily build ValuesQuery and add the columns still missing; then FetchDbValues or
 * FetchUnfilteredDbValues filters the query to this op's primary key, runs it on the transaction's
 * connection and always sets ValuesQuery to null, so any later need starts a new query.
 * _relatedIds maps a relationship key to a set of ids; the methods here never store an empty id
 * and remove a key once its set empties.
 */
using Base.Security;
using DataLayer.Extensions;
using DataLayer.ObjectModel;
using DataLayer.Security;
using DataLayer.Transaction;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.Writable;
using ServiceManager.Logging;
using ServiceManager.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectType = MetaDataDefinition.Revisions.R1.ObjectType;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        public partial class ObjectOp
        {
            /// <summary>
            /// Pushes values along a link's relationship update fields: LeftField names the target,
            /// and RightField names the source field or, when it is null, RightValue supplies a
            /// constant. A field ref for which IfInOtherRecord invokes its callback belongs to the
            /// linked child op, under the name the callback receives.
            /// </summary>
            private void AssignRelationshipPushFields(LinkOp linkOp)
            {
                var pushFields = linkOp.RelationshipUpdateFields;
                // With no push fields the method returns without setting
                // IsRelationshipPushFieldsAssigned.
                if (pushFields == null || !pushFields.Any())
                {
                    return;
                }

                // The link target must already have an op in the transaction.
                var childOp = _transaction.Ops[linkOp.TargetId];

                _transaction.TraceProcessingMessage("--Process relationship push fields in {0}.{1}: {2}", 
                    this.TraceId,
                    linkOp.RelationshipName,
                    string.Join(", ", pushFields.Select(u => u.LeftField)));

                // We should request the "original" values of all the target fields at once instead of each of them one by one.
                // Otherwise each of them will be refreshed separately, which is much slower.
                var targetOp = this;
                // A set, so an op targeted by several push fields is fetched only once.
                var opsNeedingDbValues = new HashSet<ObjectOp>();
                FieldValue targetFieldValue;
                // Only conditional pushes need the target's earlier value; unconditional ones skip
                // the fetch.
                foreach (var pushField in pushFields.Where(u => u.PushValueOnlyWhenTargetEmpty || u.PreserveUserEdits))
                {
                    targetOp = this;
                    var targetField = pushField.LeftField;
                    FieldRefOrigin.IfInOtherRecord(targetField, s =>
                    {
                        targetOp = childOp;
                        targetField = s;
                    });

                    // A target that already holds an original or database value needs nothing.
                    // Otherwise the field is queued, though EnsureReferredValueForField queues
                    // nothing for a deleting op, a related-field reference or a field with a
                    // current value.
                    if (!(targetOp.TryGetFieldValue(targetField, out targetFieldValue)
                        && (targetFieldValue.HasOriginalValue || targetFieldValue.HasDatabaseValue)))
                    {
                        targetOp.EnsureReferredValueForField(targetField);
                        opsNeedingDbValues.Add(targetOp);
                    }
                }
                foreach (var opNeedingDbValues in opsNeedingDbValues)
                {
                    // FetchDbValues returns early for null or new ids and for insert or delete
                    // ops, so such targets stay unfetched.
                    opNeedingDbValues.FetchDbValues();
                }

                // Second pass, over every push field, conditional or not.
                foreach (var pushField in pushFields)
                {
                    targetOp = this;
                    var targetField = pushField.LeftField;
                    FieldRefOrigin.IfInOtherRecord(targetField, s =>
                    {
                        targetOp = childOp;
                        targetField = s;
                    });

                    object value;
                    if (pushField.RightField != null)
                    {
                        var sourceOp = this;
                        var sourceField = pushField.RightField;
                        FieldRefOrigin.IfInOtherRecord(sourceField, s =>
                        {
                            sourceOp = childOp;
                            sourceField = s;
                        });
                        // A source field the table validates is read as its neutral or current
                        // value; any other field is read from the transaction's current value for
                        // the source op.
                        value = sourceOp.Table.ValidatedFields.ContainsKey(sourceField)
                            ? sourceOp.GetNeutralOrCurrentValue(sourceField)
                            : _transaction.GetCurrentValue(sourceOp.Id, sourceField); // Client sent a value that is not defined in the object model.
                    }
                    else
                    {
                        value = pushField.RightValue;
                    }
                    // Push rule: push whenever the target is null or empty text. Otherwise, never
                    // push with PushValueOnlyWhenTargetEmpty, always push without
                    // PreserveUserEdits, and with PreserveUserEdits push only when the target has
                    // no current value or its current value equals both the original and the
                    // database value, each where present. For example, original A, database A and
                    // current B keeps B, while current A is overwritten.
                    if (string.IsNullOrEmpty(Convert.ToString(targetOp.GetValue(targetField)))
                        || (!pushField.PushValueOnlyWhenTargetEmpty
                            && (!pushField.PreserveUserEdits
                                || !(targetOp.TryGetFieldValue(targetField, out targetFieldValue)
                                    && targetFieldValue.HasCurrentValue)
                                || ((!targetFieldValue.HasOriginalValue || Equals(targetFieldValue.Original, targetFieldValue.Current))
                                    && (!targetFieldValue.HasDatabaseValue || Equals(targetFieldValue.Database, targetFieldValue.Current))))))
                    {
                        _transaction.TraceRelationshipPushValue(targetOp, targetField, linkOp.RelationshipName, value);

                        targetOp.TrySetFieldValueInternal(targetField, value, null, DependentFields.DoAll, null);
                    }
                }

                linkOp.IsRelationshipPushFieldsAssigned = true;
            }

            /// <summary>
            /// For an auto-link field with a non-empty objectId, adds one link per listed
            /// relationship from this op to that object, but only when doDependentFields includes
            /// DoAutoFill or DoFieldPushToRelationships.
            /// </summary>
            private void ProcessRelationshipAutoLinking(string fieldName, string objectId, DependentFields doDependentFields)
            {
                List<RelationshipRef> relRefs;
                if (!AutoLinkFields.TryGetValue(fieldName, out relRefs)
                    || string.IsNullOrEmpty(objectId))
                    return;

                if ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill
                    || (doDependentFields & DependentFields.DoFieldPushToRelationships) == DependentFields.DoFieldPushToRelationships)
                {
                    ObjectOp childOp;
                    ITableMetaData childTableMeta = null;
                    // If the object has an op in this transaction, its table can narrow the link's
                    // target type.
                    if (_transaction.Ops.TryGetValue(objectId, out childOp))
                    {
                        childTableMeta = childOp.Table;
                    }

                    if (childTableMeta == null)
                    {
                        // Just make relations from the field..
                        foreach (var r in relRefs)
                        {
                            _transaction.TraceAutoLink(this, objectId, r);

                            _transaction.AddLink(true, this.Table.TableRef, this.Id, r.TableRef, objectId, r.RelationshipTag);
                        }
                    }
                    else
                    {
                        // Make relations only to specific subtypes of the child..
                        foreach (var r in relRefs)
                        {
                            var tableRef = r.TableRef;
                            // Narrowing example: for a relationship to Incident and a child table
                            // Incident#Major that IsDerivedType and Is(Incident) accept, the link
                            // uses Incident#Major; the refs are compared case-sensitively.
                            if (childTableMeta != null && !string.Equals(childTableMeta.TableRef, tableRef)
                                && childTableMeta.IsDerivedType() && childTableMeta.Is(tableRef))
                            {
                                tableRef = childTableMeta.TableRef;
                            }

                            _transaction.TraceAutoLink(this, objectId, r);

                            _transaction.AddLink(true, this.Table.TableRef, this.Id, tableRef, objectId, r.RelationshipTag);
                        }
                    }
                }
            }

            /// <summary>
            /// Gets an enumerable of related object id's
            /// </summary>
            /// <param name="key">The relationship "qualified name et.al." (RELM:, or NN etc)</param>
            /// <returns></returns>
            internal IEnumerable<string> GetRelatedIds(string key)
            {
                // Returns the stored set itself rather than a copy, so it reflects later adds and
                // removes and must not be enumerated while they run.
                if (!_relatedIds.TryGetValue(key, out HashSet<string> ids))
                {
                    return Enumerable.Empty<string>(); // We don't keep track of items that didn't already exist.
                }
                return ids;
            }

            /// <summary>
            /// Gets an enumerable of related object id's that correspond to the specified related field reference
            /// or returns an empty enumerable if none are found.
            /// </summary>
            /// <param name="relatedFieldRef">The related field reference.</param>
            /// <returns>An enumerable of object id's that correspond to the specified related field reference.</returns>
            internal IEnumerable<string> GetRelatedIds(RelatedFieldReference relatedFieldRef)
            {
                // Ids of every key the reference matches, flattened and deduplicated; the query is
                // evaluated lazily on enumeration.
                return (from r in _relatedIds where relatedFieldRef.IsMatchingRelationshipKey(r.Key) from s in r.Value select s).Distinct();
            }

            internal IEnumerable<string> GetRelatedIds(Func<string, bool> keyPredicate, Func<string, bool> idPredicate)
            {
                // Keys are filtered by keyPredicate and ids by idPredicate, with duplicates across
                // keys removed.
                return _relatedIds.Where(p => keyPredicate(p.Key)).SelectMany(p => p.Value.Where(idPredicate)).Distinct();
            }

            internal IEnumerable<string> GetAllRelatedIds()
            {
                return _relatedIds.Values.SelectMany(ids => ids).Distinct();
            }

            internal IEnumerable<string> GetRelatedKeys()
            {
                // The live key collection, with the same enumeration caveat as the sets.
                return _relatedIds.Keys;
            }

            /// <summary>
            /// Keys come from MakeRelKey, so the specifier and string overloads address the same
            /// sets.
            /// </summary>
            private void AddRelatedId(RelatedTableSpecifier rt, string id)
            {
                AddRelatedId(rt.MakeRelKey(), id);
            }

            /// <summary>
            /// Adds a related object id to this object list for a given key.
            /// </summary>
            /// <param name="key">The related key.</param>
            /// <param name="id">The related id to add to this op.</param>
            internal void AddRelatedId(string key, string id)
            {
                // We don't want nulls or empties to occur.
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }

                // The set for a key is created with its first id; a repeated id is ignored.
                if (!_relatedIds.TryGetValue(key, out HashSet<string> ids))
                {
                    ids = new HashSet<string>();
                    _relatedIds.Add(key, ids);
                }

                ids.Add(id);
            }

            /// <summary>
            /// Merges the other op's ids into this op's sets, keeping the ids already there.
            /// </summary>
            internal void CopyRelatedIds(ObjectOp otherOp)
            {
                foreach (var key in otherOp._relatedIds)
                {
                    foreach (var id in key.Value)
                    {
                        this.AddRelatedId(key.Key, id);
                    }
                }
            }

            private bool HasRelatedIds(RelatedTableSpecifier rt)
            {
                return _relatedIds.ContainsKey(rt.MakeRelKey());
            }

            private bool HasRelatedIds(string key)
            {
                return _relatedIds.ContainsKey(key);
            }

            /// <summary>
            /// Returns true only when the id was present; a key whose set empties is removed, so
            /// HasRelatedIds then returns false.
            /// </summary>
            internal bool RemoveRelatedId(string key, string id)
            {
                bool removed = false;
                if (_relatedIds.TryGetValue(key, out HashSet<string> idSet))
                {
                    if (idSet.Remove(id))
                    {
                        removed = true;
                        if (!idSet.Any())
                        {
                            _relatedIds.Remove(key);
                        }
                    }
                }
                return removed;
            }

            internal bool RemoveRelatedId(RelatedTableSpecifier rt, string id)
            {
                return RemoveRelatedId(rt.MakeRelKey(), id);
            }

            internal bool RemoveRelatedIds(string key)
            {
                // Drops the key together with all its ids; returns true if the key existed.
                return _relatedIds.Remove(key);
            }

            /// <summary>
            /// One id per key: if the first id passes IsValidRecId the last id is taken, otherwise
            /// the first, where first and last follow the set's enumeration order. A set with one
            /// id gives that id.
            /// </summary>
            internal Dictionary<string, string> GetClassicRelatedIdsDictionary()
            {
                return _relatedIds.ToDictionary(
                        p => p.Key,
                    p => p.Value.First().IsValidRecId() ? p.Value.Last() : p.Value.First()
                );
            }

            /// <summary>
            /// If the operation references a valid object, then the current database values are
            /// loaded from the database into the current transaction.
            /// </summary>
            internal void FetchUnfilteredDbValues()
            {
                // Copies only translatable fields into this op, through FetchDictionaryValues, and
                // sets RealId from the row's primary key.
                try
                {
                    // With no pending query or a null id the method returns, and the finally still
                    // discards the query.
                    if (ValuesQuery == null || this.Id.IsNullRecordId())
                    {
                        return;
                    }

                    var ot = ValuesQuery.FirstTable;
                    ValuesQuery.AddWhere(r => r.of[ot, Table.PrimaryKeyFieldRef] == (DataValue)Id);
                    ValuesQuery.ReturnComplexTypes = true; // For multi user fields
                    // Cleared first so it shows the outcome: it stays null when no row is found or
                    // the row's primary key is null.
                    this.RealId = null;
                    ValuesQuery.Connection = _transaction.GetConnection();
                    foreach (var r in ValuesQuery)
                    {
                        // A second row for the same key throws, once the first row has set RealId.
                        if (this.RealId != null)
                        {
                            throw new ObjectTransactionException(S._E("Multiple records were found for {0} with primary key '{1}'.", this, Id));
                        }

                        ObjectDataValue primaryKeyValue = r.of[ot, ot.Table.PrimaryKeyFieldRef];
                        if (!primaryKeyValue.IsNull())
                        {
                            this.RealId = primaryKeyValue.GetString();

                            foreach (var of in ot.Fields.Values.Where(of => of.ValueCanBeTranslated))
                            {
                                FetchDictionaryValues(r, of);
                            }
                        }
                    }
                }
                finally
                {
                    // Force garbage collection..
                    ValuesQuery = null;
                }
            }

            /// <summary>
            /// Queues fieldName for the next fetch unless the op is a delete or the field already
            /// has a current value; refObjectId is passed on unchanged.
            /// </summary>
            internal void EnsureReferredValueForField(string fieldName, string refObjectId = null)
            {
                // Our current version of data is not usable if this is being deleted.
                if (this.OpKind == Kind.Delete)
                {
                    return;
                }

                // Tag values come from the definition, not the DB, so don't reload for those.
                if (fieldName.IsRelatedFieldReference() || HasCurrentValue(fieldName))
                {
                    return;
                }

                EnsureDbValueForField(fieldName, refObjectId);
            }

            /// <summary>
            /// Same as EnsureReferredValueForField, but without the delete and current-value
            /// checks.
            /// </summary>
            internal void EnsureDbValueForField(string fieldName, string refObjectId = null)
            {
                if (fieldName.IsRelatedFieldReference())
                {
                    return;
                }
                EnsureDbValueForFields(new[] {fieldName});
            }

            internal void EnsureDbValueForFields(params string[] fields)
            {
                EnsureDbValueForFields((IEnumerable<string>)fields);
            }

            /// <summary>
            /// Only adds columns to ValuesQuery; nothing is read until a Fetch method runs.
            /// </summary>
            internal void EnsureDbValueForFields(IEnumerable<string> fields)
            {
                // Create query, if this is the first field.
                var nativeTableMeta = Table;

                // Early exit if we already have the fields we need.
                if (fields.All(f => Table.Fields.ContainsKey(f) && Values.TryGetValue(f, out var fieldValue) && fieldValue.HasDatabaseValue && fieldValue.HasNeutralValue))
                    return;

                ObjectTable ot;
                // On the first call, builds the query. When the table is a plain table and a
                // composite view table exists for RealId or Id, the query uses that view table,
                // prepared by PrepareCalculatedRuleExpressions.
                if (ValuesQuery == null)
                {
                    ValuesQuery = new RowConditionQuery.UncheckedObjectQuery(this._sessionContext) { PasswordFieldBehavior = PasswordFieldBehavior.Services };
                    if (nativeTableMeta.ObjectType == ObjectType.Table)
                    {
                        var viewTableMeta = nativeTableMeta.GetCompositeViewTableMetaByCompositeRecId(RealId ?? Id, _sessionContext);

                        if (viewTableMeta != null)
                        {
                            nativeTableMeta = PrepareCalculatedRuleExpressions(viewTableMeta);
                        }
                    }

                    ot = ValuesQuery.AddTable(nativeTableMeta.TableRef);
                    ot.Table = nativeTableMeta;

                    // Without a known RealId, the primary key column is selected too, so the fetch
                    // can read the row's key.
                    if (RealId == null)
                    {
                        ValuesQuery.AddFields(ot.TableKey, Table.PrimaryKeyFieldRef);
                    }
                }
                else
                {
                    // Later calls reuse the query, but nativeTableMeta stays Table, so the field
                    // check below uses Table's fields.
                    ot = ValuesQuery.FirstTable;
                }

                // Keeps fields not yet in the query that are related-field references, stored
                // fields other than RecordRule, or complex link fields; unknown names are dropped
                // without error.
                var fieldNames = fields.Where(f => !ot.Fields.ContainsKey(f) && (f.IsRelatedFieldReference() || nativeTableMeta.Fields.TryGetValue(f, out var fieldMeta) && ((fieldMeta.Stored && fieldMeta.DataType != DBDataType.RecordRule) || fieldMeta.IsComplexLinkField())));

                ValuesQuery.AddFields(ot.TableKey, fieldNames);
            }

            /// <summary>
            /// Database always gets db, and NeutralDatabase gets original only when it differs.
            /// Current, and Neutral for a translatable field outside the default language pack, are
            /// set only when the field has no current value, so an existing current value is kept.
            /// </summary>
            private void FetchDictionaryValues(Record r, ObjectField of)
            {
                var fv = GetFieldValue(of.Field.FieldName);

                var db = r.of[of].GetValue();
                fv.Database = db;
                var original = r.original_of[of].GetValue();
                if (!Equals(db, original))
                {
                    fv.NeutralDatabase = original;
                }

                if (!fv.HasCurrentValue)
                {
                    fv.Current = db;
                    if (of.ValueCanBeTranslated && !_sessionContext.IsDefaultLanguagePack())
                    {
                        fv.Neutral = original;
                    }
                }
            }

            /// <summary>
            /// Does nothing in the default language pack; otherwise Neutral and NeutralDatabase
            /// both get the original value, overwriting any earlier one.
            /// </summary>
            private void FetchNeutralValue(Record r, ObjectField of)
            {
                if (_sessionContext.IsDefaultLanguagePack())
                {
                    return;
                }
                var neutral = r.original_of[of].GetValue();
                var fv = GetFieldValue(of.Field.FieldName);
                fv.Neutral = neutral;
                fv.NeutralDatabase = neutral;
            }

            /// <summary>
            /// If the operation references a valid object, then the current database values are
            /// loaded from the database into the current transaction.
            /// </summary>
            internal void FetchDbValues(bool isNeutralValuesRequested = false)
            {
                try
                {
                    // Returns for null or new ids and for delete or insert ops; the finally still
                    // discards the query and its pending fields.
                    if (ValuesQuery == null || this.Id.IsNullRecordId() || this.Id.IsNewRecordId() || this.OpKind == Kind.Delete || this.OpKind == Kind.Insert)
                    {
                        return;
                    }

                    // External data table has LastSyncDateTime that must be fetch
                    if (Table.IsExternalData && Table.Fields.ContainsKey("LastSyncDateTime"))
                    {
                        // The field is added only when the query does not already select it.
                        if (!ValuesQuery.FirstTable.Fields.ContainsKey("LastSyncDateTime"))
                            ValuesQuery.AddField(ValuesQuery.FirstTable.TableKey, "LastSyncDateTime", null);

                    }
                    ValuesQuery.AddWhere(r => r.of[ValuesQuery.FirstTable, Table.PrimaryKeyFieldRef] == (DataValue)Id);
                    ValuesQuery.ReturnComplexTypes = true; // For multi user fields
                    // RealId is cleared before the query runs, as in FetchUnfilteredDbValues.
                    this.RealId = null;
                    ValuesQuery.Connection = _transaction.GetConnection();
                    FetchDbValuesInternal(ValuesQuery, isNeutralValuesRequested);
                }
                finally
                {
                    ValuesQuery = null;
                }
            }

            /// <summary>
            /// Returns the one object related through relMeta, finding the relationship by
            /// DesignerName among Table.Relationships. It returns null for a deleting op, no real
            /// id, an unknown relationship or destination table, or no related row.
            /// </summary>
            internal string FetchSingleRelatedObjectIdOrNull(IRelationshipMetaData relMeta, string refObjectId = null)
            {
                if (this.OpKind == Kind.Delete)
                {
                    return null;
                }

                // A valid record Id is taken as RealId when none is known yet.
                if (RealId == null && Id.IsValidRecId())
                {
                    RealId = Id;
                }

                if (RealId == null)
                {
                    return null;
                }

                // SingleOrDefault throws InvalidOperationException if two relationships share the
                // DesignerName.
                var relKey = Table.Relationships.Where(p => p.Value.DesignerName == relMeta.DesignerName).Select(p => p.Key).SingleOrDefault();

                if (relKey == null)
                {
                    return null;
                }

                var destTableRef = relKey.TableRefFromRelationshipKey();
                var destTableMetaData = Meta.Readonly.Get<ITableMetaData>(destTableRef, _sessionContext);

                if (destTableMetaData == null)
                {
                    return null;
                }

                // Reads the related ids from the database on the transaction's connection and
                // keeps the values of the returned pairs.
                List<string> relatedIds = ObjectTransactionContainerOps.GetRelatedObjectIds(RealId, Table, relMeta.Tag, destTableMetaData, _transaction.GetConnection(), _sessionContext).Select(kvp => kvp.Value).ToList();

                if (relatedIds.Count > 1)
                {
                    // With several related ids, refObjectId wins when it is among them; for ids X
                    // and Y with refObjectId Y, Y is returned.
                    if (refObjectId != null && relatedIds.Contains(refObjectId))
                    {
                        return refObjectId;
                    }
                    var displayField = Table.GetDisplayField();
                    // The error names the object as Designer.Field 'value' (id) when a display
                    // field has a value, and otherwise as Designer (id).
                    var idAlone = displayField != null && TryGetFieldValue(displayField.FieldName, out FieldValue val) && val.HasCurrentOrDatabaseValue
                        ? string.Format("{0}.{1} '{2}' ({3})", Table.DesignerName, displayField.FieldName, val.CurrentOrDatabase, RealId)
                        : string.Format("{0} ({1})", Table.DesignerName, RealId);

                    throw new ObjectTransactionException(
                        S._E(
                            "Ambiguous result-set when trying to fetch database values for {0} {1} in operation for {2}. This can be caused by trying to access related object data over one-to-many relationship.",
                            this.OpKind, destTableMetaData.DesignerName, idAlone));
                }

                return relatedIds.Count == 1 ? relatedIds[0] : null;
            }
        }
    }
}
