/*
 * Properties and methods of ObjectOp covering rule overrides, access rights, deletability,
 * tracing, auto-fill dependency order, preparation for save and dirty-rule processing. Most
 * getters compute on first read and cache the result in a backing field, so later changes to their
 * inputs are not reflected. PreExecute moves an insert, update or delete op to ServerUpdate,
 * assigns or checks its real primary key and enforces update rights. ProcessChanges and the two
 * ProcessDirty methods evaluate dirty calculated and auto-fill fields for the op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Exceptions;
using DataLayer.Security;
using DataLayer.Transaction;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using ServiceManager.Logging;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        public partial class ObjectOp
        {
            #region Properties
            internal Dictionary<string, List<RelationshipRef>> AutoLinkFields
            {
                get
                {
                    // Built once per op, on first access, from the rule definitions for this table
                    // and session. The null coalescing assignment stores the result for later
                    // reads.
                    return _autoLinkFields
                        ?? (_autoLinkFields = RuleDef.BuildAutoLinkRelationshipDictionary(_sessionContext, Table, null));
                }
            }
            internal List<LinkOp> LinkOps
            {
                get
                {
                    return _linkOps ?? (_linkOps = new List<LinkOp>());
                }
            }
            internal IRuleOverrideMetaData OverrideRules
            {
                get
                {
                    // Loads each override form in order and filters out its disabled entries. The
                    // first non-null result becomes the base, and later ones are merged over it,
                    // so later forms win per key. If every form yields null, nothing is cached and
                    // the lookup repeats on the next read.
                    if (_overrideRules == null && _ruleOverrideForms != null)
                    {
                        foreach (var overrideRule in _ruleOverrideForms.Select(f =>
                            Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, Table.TableRef, f, _sessionContext).FilterDisabled(_sessionContext)))
                        {
                            if (_overrideRules == null)
                            {
                                _overrideRules = overrideRule;
                            }
                            else if (overrideRule != null)
                            {
                                // The cast assumes the concrete RuleOverrideMetaData type, because
                                // MergeOverrideRules takes that type.
                                _overrideRules = MergeOverrideRules((RuleOverrideMetaData)_overrideRules, (RuleOverrideMetaData)overrideRule);
                            }
                        }
                    }
                    return _overrideRules;
                }
            }
            internal ObjectTableMap Statement
            {
                get
                {
                    // Creates an ObjectUpdate on first read unless a statement was assigned
                    // through the setter.
                    return _statement ?? (_statement = new ObjectUpdate(_sessionContext));
                }
                set
                {
                    _statement = value;
                }
            }

            public Dictionary<string, object> DataFieldValues
            {
                get
                {
                    return _dataFieldValues ?? (_dataFieldValues = new System.Collections.Generic.Dictionary<string, object>());
                }
            }
            internal bool HasRowConditionUpdateRights
            {
                get
                {
                    // When row-condition validation is off, the rights check is skipped entirely.
                    if (!IsRowConditionValidationEnabled)
                    {
                        return true;
                    }
                    // The row condition is fetched on every read. Only the query result is cached
                    // in _hasUpdateRights.
                    var rowCondition = Authorization.GetBusinessObjectRowCondition(_sessionContext, Table, true);
                    if (rowCondition != null)
                    {
                        if (_hasUpdateRights == null)
                        {
                            // Runs a query for this record's Id that evaluates the write-access
                            // expression built from the row condition. The value in the first
                            // returned row is cached.
                            ObjectQuery query = new DataLayer.Security.RowConditionQuery.UncheckedObjectQuery(_sessionContext)
                            {
                                Connection = _transaction.GetConnection()
                            };
                            var ot = query.AddTable(Table.TableRef);
                            ExpressionField ef = DataLayer.Security.RowConditionQuery.AddWriteAccessField(rowCondition, query, ot, _sessionContext);
                            query.AddWhere(r => r.of[ot.TableKey, Table.PrimaryKeyFieldRef] == Id);
                            foreach (var record in query)
                            {
                                _hasUpdateRights = Convert.ToBoolean(record.of[ef].GetValue());
                                break;
                            }
                        }
                    }

                    // A null result counts as having rights: that covers no row condition and a
                    // query that returned no row for this Id. A cached result is returned even on
                    // a later read where no row condition is found.
                    return _hasUpdateRights == null || (bool)_hasUpdateRights;
                }
            }

            internal bool HasCriticalLoginIdUpdate
            {
                get
                {
                    // True only when LoginID has both an assigned and a database value, the
                    // database value is an internal login id, and the string forms of the two
                    // values differ.
                    if (Values.TryGetValue("LoginID", out FieldValue loginIdFieldValue)
                        && loginIdFieldValue.HasCurrentValue && loginIdFieldValue.HasDatabaseValue)
                    {
                        if (SecurityAdministration.IsInternalLoginId(loginIdFieldValue.Database.ToString()))
                        {
                            // We are changing the internal loginId 
                            return loginIdFieldValue.Database.ToString() != loginIdFieldValue.Current.ToString();
                        }
                    }
                    return false;
                }
            }

            #endregion

            #region operator override
            public override string ToString()
            {
                var displayField = Table.GetDisplayField();
                // Without a display field, or a display field with no assigned or database value,
                // the short form "DesignerName (id)" is used. Otherwise the form is
                // "DesignerName.Field 'value' (id)". RealId is preferred over Id.
                if (displayField == null || !TryGetFieldValue(displayField.FieldName, out FieldValue fieldValue) || !fieldValue.HasCurrentOrDatabaseValue)
                {
                    return string.Format("{0} ({1})", Table.DesignerName, RealId ?? Id);
                }
                return string.Format("{0}.{1} '{2}' ({3})", Table.DesignerName, displayField.FieldName, fieldValue.CurrentOrDatabase, RealId ?? Id);
            }
            #endregion

            #region Methods
            public bool TryGetCalculationRuleDependencies(string fieldName, out HashSet<string> dependencies)
            {
                return CalculatedDependencies.TryGetValue(fieldName, out dependencies);
            }
            #endregion

            /// <summary>
            /// Checks each relationship pointing to this table that is bound by reference and
            /// required here. For each one it finds a linked other object and decides whether
            /// removing this object would leave that object with no link. The result is cached, so
            /// the check and any error message happen once per op.
            /// </summary>
            internal bool IsDeletable
            {
                get
                {
                    if (_isDeletable == null)
                    {
                        ObjectTransaction.ObjectOp deletableNotReferencedBy = null;
                        foreach (var relationship in Table.Relationships.Where(r =>
                            r.Value.Direction == RelationshipDirection.To && r.Value.Binding == RelationshipBinding.ByReference && r.Value.HereRequired))
                        {
                            var relTableRef = relationship.Key.TableRefFromRelationshipKey();
                            var relMeta = relationship.Value;
                            ObjectQuery query = new ObjectQuery(_sessionContext, false, PasswordFieldBehavior.UI, null)
                            {
                                Connection = _transaction.GetConnection()
                            };
                            var otOther = query.AddTable(relTableRef);
                            var otherPkField = otOther.Table.PrimaryKeyFieldRef;
                            var ofOtherPk = query.AddField(otOther.TableKey, otherPkField);
                            query.AddRelatedTable("c", Table.TableRef, otOther, relMeta.Tag, QueryJoinKind.Inner);
                            query.AddWhere(r => r.of["c", Table.PrimaryKeyFieldRef] == Id);
                            // Only the first linked object found is checked for each relationship.
                            string otherId = query.Select(r => r.of[ofOtherPk]).FirstOrDefault();
                            // No linked object means this relationship does not block the
                            // deletion.
                            if (otherId == null)
                            {
                                _isDeletable = true;
                                continue;
                            }
                            deletableNotReferencedBy = _transaction.FindOpById(otherId, relTableRef);
                            // The linked object does not block the deletion if it is being deleted
                            // in the same transaction or has a link op for the same relationship.
                            if (deletableNotReferencedBy != null
                                && (deletableNotReferencedBy.OpKind == ObjectTransaction.ObjectOp.Kind.Delete || deletableNotReferencedBy.LinkOps.Any(l => l.RelationshipName == relationship.Key)))
                            {
                                _isDeletable = true;
                                continue;
                            }
                            query = new ObjectQuery(_sessionContext, false, PasswordFieldBehavior.UI, null)
                            {
                                Connection = _transaction.GetConnection()
                            };
                            otOther = query.AddTable(relTableRef);
                            query.AddRelatedTable("c", Table.TableRef, otOther, relMeta.Tag, QueryJoinKind.Inner);
                            // Counts the deletion as allowed only if the linked object is also
                            // linked to some record other than this one.
                            query.AddWhere(r => r.of[otOther, otherPkField] == otherId && r.of["c", Table.PrimaryKeyFieldRef] != Id);
                            _isDeletable = query.Any();
                            if (!_isDeletable.Value)
                            {
                                Errors.Add(S._S("Deletion of {0} is not allowed because it is referenced by {1} via relationship {2} with cardinality of at least one.",
                                    this, deletableNotReferencedBy != null ? deletableNotReferencedBy.ToString() : "another object", relMeta.DesignerName));
                                // Adds one error and stops at the first blocking relationship. A
                                // true value set for an earlier relationship is overwritten by a
                                // later relationship's result.
                                break;
                            }
                        }
                        if (_isDeletable == null)
                        {
                            _isDeletable = true;
                        }
                    }
                    return (bool)_isDeletable;
                }
            }

            private bool IsValidationConstraintsSupported
            {
                get
                {
                    // Updates always support constraint validation. Inserts support it only while
                    // being saved or once their constraint fields are assigned.
                    return OpKind == Kind.Update || (OpKind == Kind.Insert && (IsForSave || IsConstraintFieldsAssigned));
                }
            }

            private int OrdinalToTypeIdentifier
            {
                get
                {
                    // Numbering is assigned only when another op on the same table with a
                    // different Id exists and this op has no number yet. All ops on the table are
                    // then renumbered 1..n by Ordinal. Example: ordinals 5, 2 and 9 get
                    // identifiers 2, 1 and 3. A lone op keeps 0.
                    if (_typeIdentifier == 0 && _transaction.Ops.Values.Any(o => o.Table.TableRef == Table.TableRef && o.Id != Id))
                    {
                        int identifier = 0;
                        foreach (var op in _transaction.Ops.Values.Where(o => o.Table.TableRef == Table.TableRef).OrderBy(op => op.Ordinal))
                        {
                            op._typeIdentifier = ++identifier;
                        }
                    }
                    return _typeIdentifier;
                }
            }

            internal string TraceId
            {
                get
                {
                    if (OrdinalToTypeIdentifier != 0)
                    {
                        // A numbered trace id such as DesignerName[2] is cached once it is built.
                        // An unnumbered op returns the plain name without caching, so it can pick
                        // up a number later.
                        return _traceId ?? (_traceId = $"{Table.DesignerName}[{OrdinalToTypeIdentifier.ToString()}]");
                    }
                    return Table.DesignerName;
                }
            }

            #region Also rule evaluation related
            public bool Is(string id)
            {
                // Null or empty ids never match. Otherwise either the transaction-local Id or the
                // real database id counts as a match.
                return !string.IsNullOrEmpty(id) && (id == Id || id == RealId);
            }

            public IEnumerable<string> SortedDependencyAutoFillFields
            {
                get
                {
                    // Builds a dependency graph per active auto-fill field. Fields not in
                    // Table.Fields are skipped. Each inner rule key is paired with the field, and
                    // then each field reference in the rule's expression is paired with the rule
                    // key. The topologically sorted, de-duplicated order is cached for the life of
                    // the op.
                    if (_sortedDependencyFields == null)
                    {
                        var dg = new DependencyGraph<string> { BusinessObjectName = Table.DesignerName };
                        foreach (var outer in ActiveAutoFillRules)
                        {
                            var fieldName = outer.Key;
                            if (Table.Fields.TryGetValue(fieldName, out IFieldMetaData field))
                            {
                                foreach (var inner in outer.Value)
                                {
                                    dg.AddDependency(fieldName, inner.Key);
                                }
                                foreach (var autoFieldRulePair in outer.Value)
                                {
                                    // Skips self-references and references that start with '(' or
                                    // '['.
                                    foreach (var refField in autoFieldRulePair.Value.AutoFillExpression.FieldRefs.Where(f =>
                                        f != autoFieldRulePair.Key && f[0] != '(' && f[0] != '['))
                                    {
                                        // The reference edge is left out only when both fields are
                                        // complex and one lists the other among its component
                                        // fields. Every other reference adds an edge.
                                        if (!field.IsComplexField() || (!Table.Fields.TryGetValue(refField, out IFieldMetaData refFieldMetaData)
                                            || !refFieldMetaData.IsComplexField() || (!field.ComponentFieldNames().Contains(refField)
                                            && !refFieldMetaData.ComponentFieldNames().Contains(fieldName))))
                                        {
                                            dg.AddDependency(refField, autoFieldRulePair.Key);
                                        }
                                    }
                                }
                            }
                        }
                        _sortedDependencyFields = dg.TopologicalSort().Distinct().ToList();
                    }
                    return _sortedDependencyFields;
                }
            }

            internal void ProcessChanges()
            {
                ProcessDirtyFields(DependentFields.DoAll);
            }

            internal bool HasChangesToProcess()
            {
                // Refer ops never process dirty calculated or auto-fill fields, but pending
                // relationship pushes are still counted for them.
                return (OpKind != Kind.Refer && (_dirtyCalculatedFields.Any() || _dirtyAutoFillFields.Any())) || HasPushRelationshipsToProcess();
            }

            private bool HasPushRelationshipsToProcess()
            {
                // Only Refer link ops with assigned constraint fields count. Such a link has work
                // to do if a dirty push field matches its relationship name and target, or if its
                // relationship is a push relationship whose push fields are not yet assigned.
                return LinkOps.Any(l => l.OpKind == global::DataLayer.Transaction.LinkOp.Kind.Refer && l.IsConstraintFieldsAssigned
                    && (_dirtyRelationshipPushFields.Any(p => p.RuleName == l.RelationshipName && p.TargetId == l.TargetId)
                        || PushRelationships.Contains(l.RelationshipName) && !l.IsRelationshipPushFieldsAssigned));
            }

            internal bool PreExecute()
            {
                // IsForSave is set even when the method returns early. Ops past ServerUpdate
                // return at once, while an op already at ServerUpdate runs its case again.
                IsForSave = true;
                if (State > OpState.ServerUpdate)
                {
                    return true;
                }
                switch (OpKind)
                {
                    case Kind.Insert:
                        State = OpState.ServerUpdate;
                        // Verify required type selector field
                        if (Table.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.Subtype)
                        {
                            // A subtype insert must carry its subtype name in the type selector
                            // field. If the field is missing or different, the name is written to
                            // both the field value and the statement.
                            if (!TryGetFieldValue(Table.TypeSelectorFieldRef, out FieldValue fieldValue) || (((string)fieldValue.Current) != (Table.SubtypeName)))
                            {
                                GetFieldValue(Table.TypeSelectorFieldRef).Current = Table.SubtypeName;
                                Statement.SetValue(Table.TypeSelectorFieldRef, Table.SubtypeName);
                            }
                        }

                        object id = null;
                        Statement.Values.TryGetValue(Table.PrimaryKeyFieldRef, out id);
                        // A primary key that DataModel classifies as a new-record id is logged and
                        // rejected with an exception instead of being saved.
                        if (id != null && DataModel.IsNewRecordId(id as string))
                        {
                            ObjectTransactionException nex = new ObjectTransactionException(S._E("Invalid primary key value detected in {0}: {1}.", this, id as string));
                            id = null;
                            _logger.LogError("DAT-LYR-002302", ServiceManager.Logging.SubSystemID.DataLayer, ServiceManager.Logging.LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()), nex.Message);
                            throw nex;
                        }
                        if (id == null)
                        {
                            // Without a primary key, a new GUID is generated for the application
                            // and RealId is read back from the statement.
                            Statement.SetValue(Table.PrimaryKeyFieldRef, ODB.NewGuid(_sessionContext.ApplicationID()));
                        }
                        RealId = Statement.Values[Table.PrimaryKeyFieldRef] as string;

                        if (ParentId != null)
                        {
                            // Other.Relationship = [Id]
                            ValidateRelatedId(_transaction.Ops[ParentId]);
                        }

                        break;

                    case Kind.Update:
                        State = OpState.ServerUpdate;
                        // Throws when the row condition denies write access to this record. An
                        // update then keeps any RealId that was already set, and otherwise uses
                        // Id.
                        if (!HasRowConditionUpdateRights)
                        {
                            throw new InsufficientRightsException(S._E("You do not have rights to update {0}.",
                                GetObjectOpDisplayField(this)).SetLocalized());
                        }
                        if (RealId == null)
                        {
                            RealId = Id;
                        }
                        break;

                    case Kind.Delete:
                        State = OpState.ServerUpdate;
                        RealId = Id;
                        break;
                }
                // Refer and Unlink ops change no state here. Every path that does not throw
                // returns true.
                return true;
            }

            private void ProcessDirtyAutoFillRules(DependentFields doDependentFields, RuleEvalChain ruleEvalChain = null)
            {
                // The dirty auto-fill fields are copied into a list before tracing and evaluation,
                // and the method does nothing when there are none.
                List<AutoFillField> fieldsToAutoFill = DirtyOrderedAutoFillFields.ToList();
                if (fieldsToAutoFill.Count > 0)
                {
                    _transaction.TraceProcessingMessage("--Process dirty auto-fill fields for {0}: {1}", TraceId, string.Join(", ", fieldsToAutoFill.Select(f => f.FieldName)));
                    ExecuteAutoFillRules(fieldsToAutoFill, doDependentFields, ruleEvalChain);
                }
            }

            private void ProcessDirtyCalculationRules(DependentFields doDependentFields, RuleEvalChain ruleEvalChain = null)
            {
                // The dirty calculated fields are copied into a list and evaluated one by one in
                // that order through GetCalculatedFieldValue, passing the dependent-field mode and
                // rule chain along.
                var fieldsToCalculate = DirtyOrderedCalculatedFields.ToList();
                if (fieldsToCalculate.Count > 0)
                {
                    _transaction.TraceProcessingMessage("--Process dirty calculated fields for {0}: {1}", TraceId, string.Join(", ", fieldsToCalculate));
                    foreach (var fieldName in fieldsToCalculate)
                    {
                        GetCalculatedFieldValue(fieldName, doDependentFields, ruleEvalChain);
                    }
                }
            }
            #endregion
        }
    }
}
