/*
 * Nested helper types and small members of the object transaction: argument bundles for quick
 * actions, a keyed collection of operations, a rule-trace buffer, link and audit records, and the
 * per-record operation state. ExecuteQuickActionInternal unpacks a QuickActionCall and runs its
 * action against this transaction inside one rule-trace indentation level. ObjectOpDictionary
 * guards how operations are added and warns when inserts or updates arrive after the transaction
 * has left its Initialized state. ObjectOp holds one record's values, modified-field sets and
 * errors. It also builds metadata lazily, such as relationships and the calculated-field
 * dependency map. Its State and OpKind setters keep kind, state and save flag consistent.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection.Emit;
using DataLayer.BuildMigrations;
using DataLayer.ImportExport;
using DataLayer.ReadWrite;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using SaaS.ComponentConfigDefinition;
using SaaS.MongoBase;
using SaaS.Shared;
using ServiceManager.Logging;
using ServiceManager.TimeZones;
using SectionMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.ISectionMetaData;
using DataLayer.Security.BuildUserGroups;
using HtmlAgilityPack;
using SaaS.ComponentConfigDefinition.SaaSHelpDesk;
using SaaS.StandardizedMetadata;
using SaaS.Messages;
using System.Drawing.Imaging;
using ObjectTransactionState = DataLayer.ObjectTransaction.TransactionState;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction
    {
        /// <summary>
        /// Immutable bundle of the context a quick action runs with; the properties are set only by
        /// the constructor and passed unchanged to the action's Execute.
        /// </summary>
        public class QuickActionExecuteArgs
        {
            public QuickActionExecuteArgs(bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, SystemActionDef.RelatedObjectContext relatedObject)
            {
                GridCtx = gridCtx;
                RecId = recId;
                Response = response;
                PostActions = postActions;
                RelatedObject = relatedObject;
            }

            public bool GridCtx { get; private set; }
            public string RecId { get; private set; }
            public SaveAndActionResponse Response { get; private set; }
            public List<object[]> PostActions { get; private set; }
            public SystemActionDef.RelatedObjectContext RelatedObject { get; private set; }
        }

        /// <summary>
        /// Pairs an action with its execution arguments so both can be queued or passed around as
        /// one unit.
        /// </summary>
        public class QuickActionCall
        {
            public QuickActionCall(SystemActionDef action, QuickActionExecuteArgs execArgs)
            {
                Action = action;
                ExecutionArgs = execArgs;
            }

            public SystemActionDef Action { get; private set; }
            /// <summary>
            /// Read through Action on every access rather than copied, so it always reflects the
            /// action's current step.
            /// </summary>
            public QuickActionExecutionStep ExecutionStep { get { return Action.ExecutionStep; } }
            public QuickActionExecuteArgs ExecutionArgs { get; private set; }
        }

        /// <summary>
        /// Runs one quick action against this transaction. The trace indentation is raised for the
        /// duration, so nested actions appear indented beneath their caller in the rule trace.
        /// </summary>
        private void ExecuteQuickActionInternal(QuickActionCall actionCall, IExecuteAction executeAction, string compositeActionRecId = null)
        {
            Trace(actionCall.Action, actionCall.ExecutionArgs.RecId);
            RuleTracer.Increment();

            try
            {
                var action = actionCall.Action;

                // A composite action replaces whatever composite id the caller passed with its own
                // id, so the actions it runs are tied to the innermost composite.
                if (action != null && action.ActionDef is MetaDataDefinition.Revisions.R1.CompositeActionMetaData actionMeta)
                {
                    compositeActionRecId = actionMeta.Id;
                }

                var args = actionCall.ExecutionArgs;
                // A null action is skipped silently, but the trace entry and indentation change
                // above still happen.
                action?.Execute(this, args.GridCtx, args.RecId, args.Response, args.PostActions, args.RelatedObject, executeAction, compositeActionRecId);
            }
            finally
            {
                // In finally so the indentation is restored even when the action throws, keeping
                // later trace lines aligned.
                RuleTracer.Decrement();
            }
        }

        public void ExecuteSPtoStoreDiscoveryId(string discoveryIds)
        {
            // Stores the connection in the shared field before the call, so later members of the
            // transaction that read _connection see this one.
            _connection = GetConnection();
            DDL.ExecuteSPtoStoreDiscoveryId(_connection, discoveryIds);
        }

        public void ExecuteSPtoCreateUpdateUsers(string users)
        {
            _connection = GetConnection();
            DDL.ExecuteSPtoCreateUpdateUsers(_connection, users);
        }

        /// <summary>
        /// Static, so one logger is shared by every transaction instance.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        private static readonly string[] EmptyStringArr = new string[0];

                /// <summary>
                /// Both arrays are computed once, during type initialization; an exception thrown
                /// here surfaces as a type initializer failure on first use of the class.
                /// </summary>
                private static readonly string[] InternalAdminLoginIds = Security.SecurityAdministration.GetInternalAdminLoginIds();
        private static readonly string[] AdminRoles = Security.SecurityAdministration.GetAdminRoles();


        /// <summary>
        /// Dictionary of the transaction's operations keyed by string, with stricter add and
        /// lookup. The members are hidden with new rather than overridden, so code holding it as a
        /// plain Dictionary reference bypasses both the custom message and the state warning.
        /// </summary>
        public sealed class ObjectOpDictionary : Dictionary<string, ObjectOp>
        {
            private static readonly LogAccess _logger = new LogAccess();
            private readonly ObjectTransaction _transaction;

            internal ObjectOpDictionary(ObjectTransaction transaction)
            {
                _transaction = transaction;
            }

            /// <summary>
            /// Reads throw a KeyNotFoundException whose message names the key. Writes replace an
            /// existing entry directly, or route new keys through Add so they get the same checks.
            /// </summary>
            public new ObjectOp this[string key]
            {
                get
                {
                    if (TryGetValue(key, out var value))
                    {
                        return value;
                    }
                    throw new KeyNotFoundException(S._S("Operation with key '{0}' was not found in object transaction.", key));
                }
                set
                {
                    if (ContainsKey(key))
                    {
                        base[key] = value;
                    }
                    else
                    {
                        Add(key, value);
                    }
                }
            }

            /// <summary>
            /// Duplicate keys are rejected with the operation's kind and value in the message. A
            /// new Insert or Update added after the transaction has moved past Initialized is still
            /// added, but it is logged as a warning; other kinds are never warned about.
            /// </summary>
            public new void Add(string key, ObjectOp value)
            {
                if (ContainsKey(key))
                {
                    throw new ArgumentException(S._S("Operation '{0}' '{1}' cannot be added to object transaction because an item with the same key ({2}) has already been added.", value.OpKind, value, key));
                }
                // Relies on the state enum being ordered, so greater than Initialized means any
                // later phase.
                if (_transaction.State > ObjectTransactionState.Initialized && (value.OpKind == ObjectOp.Kind.Insert || value.OpKind == ObjectOp.Kind.Update))
                {
                    _logger.LogWarn(S._S("Adding new '{0}' operation '{1}' to object transaction in {2} state may not be supported in future releases.", value.OpKind, value, _transaction.State));
                }
                base.Add(key, value);
            }
        }

        /// <summary>
        /// Groups the records deleted from one table with that table's metadata and its
        /// relationships, keyed by string.
        /// </summary>
        private class AuditChangeDelete
        {
            public ITableMetaData TableMeta;
            public Dictionary<string, IRelationshipMetaData> RelationWithReference;
            public List<string> RecIds;
        }

        /// <summary>
        /// Per-tenant buffer of rule-trace lines with an indentation level that callers raise and
        /// lower around nested work.
        /// </summary>
        public class RuleTrace : IRuleTrace
        {
            private readonly string _tenantId;
            /// <summary>
            /// Null until first asked; after that the logger's answer is cached for the life of
            /// this instance.
            /// </summary>
            private bool? _isTenantRuleTraceEnabled;
            private readonly List<string> _items;
            private int _indentation;

            public string ParentTransaction
            {
                get; set;
            }

            internal RuleTrace(string tenantId)
            {
                _tenantId = tenantId;
                _items = new List<string>();
            }

            /// <summary>
            /// Returns a copy of the buffered lines and empties the buffer, so each line is handed
            /// out once; a second immediate call returns an empty list.
            /// </summary>
            public List<string> GetItems()
            {
                var ruleTraceItems = _items.ToList();
                _items.Clear();
                return ruleTraceItems;
            }

            public string Indentation
            {
                // Rendered as non-breaking space entities for HTML display; for example, after two
                // increments the level is 6, giving six "&nbsp;" entries.
                get { return String.Join("", Enumerable.Repeat("&nbsp;", _indentation)); }
            }

            public bool IsTenantRuleTraceEnabled()
            {
                return _isTenantRuleTraceEnabled ?? (_isTenantRuleTraceEnabled = _logger.IsTenantRuleTraceEnabled(_tenantId)).Value;
            }

            public void AddItem(string item)
            {
                _items.Add(item);
            }

            /// <summary>
            /// Uses String.Format, so args must match the placeholders in format or a
            /// FormatException is thrown.
            /// </summary>
            public void AddItem(string format, params object[] args)
            {
                _items.Add(String.Format(format, args));
            }

            public void Insert(int index, string item)
            {
                _items.Insert(index, item);
            }

            /// <summary>
            /// Each nesting level adds three spaces of indentation.
            /// </summary>
            public void Increment()
            {
                _indentation += 3;
            }

            public void Decrement()
            {
                // Clamped at zero, so an extra Decrement cannot make the level negative.
                _indentation = Math.Max(0, _indentation - 3);
            }

            /// <summary>
            /// Runs trace one level deeper and restores the level in finally, even if trace throws.
            /// </summary>
            public void Trace(System.Action trace)
            {
                _indentation += 3;
                try
                {
                    trace();
                }
                finally
                {
                    _indentation -= 3;
                }
            }
        }
        /// <summary>
        /// Row shape for a link table, pairing a source and a target record under a relationship
        /// name; each column is marked with DBField.
        /// </summary>
        private class LinkTableRecord : DedicatedLinkRecord
        {

            [DBField] public string RecID;

            [DBField] public string SourceLoc;

            [DBField] public string SourceName;

            [DBField] public string SourceBase;

            [DBField] public string TargetLoc;

            [DBField] public string TargetName;

            [DBField] public string TargetBase;

            [DBField] public string RelationshipName;
        }

        public partial class ObjectOp
        {
            private const string UnknownRelTag = "Unknown";
            /// <summary>
            /// Bitwise complement of a FieldType value, used as a mask that clears those flag bits.
            /// </summary>
            private const FieldType ComplexNonLinkNonValidatedFieldTypeMask = ~(FieldType)13;

            private readonly ObjectTransaction _transaction;
            private readonly ISessionContext _sessionContext;
            private List<string> _objectErrors;
            private List<FieldError> _fieldErrors;

            /// <summary>
            /// Set once the fields used by constraints have been assigned on this operation.
            /// </summary>
            internal bool IsConstraintFieldsAssigned;

            private List<string> _sortedDependencyFields;
            /// <summary>
            /// Starts true for every new operation.
            /// </summary>
            private bool _isLazyMode = true;

            internal bool IsSaveReady;
            internal bool IsForSave;
            internal bool IsPurgeDelete;

            public MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData Table { get; private set; }
            internal MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData Rules { get; private set; }
            private MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData _overrideRules;
            private Dictionary<string, Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IAutoFillRule>> _activeAutoFillRules;
            private List<string> _sortedAutoFillFields;
            private AutoFillFieldDependencyComparer _autoFillDependencyComparer;

            /// <summary>
            /// Field refs already checked as validated fields.
            /// </summary>
            private readonly HashSet<string> _checkedValidatedFields;
            private bool? _hasUpdateRights;
            private bool? _isDeletable;

            /// <summary>
            /// Auto-fill fields marked dirty; _dirtyOrderedAutoFillFields is a separate list next
            /// to this set.
            /// </summary>
            private readonly HashSet<AutoFillField> _dirtyAutoFillFields;
            private List<AutoFillField> _dirtyOrderedAutoFillFields;
            private readonly HashSet<AutoFillField> _triggeredAutoFillFields;

            private readonly HashSet<string> _dirtyCalculatedFields;
            private HashSet<string> _dirtyOrderedCalculatedFields;

            private Dictionary<string, HashSet<string>> _calculatedDependencies;
            private Dictionary<string, HashSet<AutoFillField>> _autoFillDependencies;
            private Dictionary<string, List<RelationshipRef>> _autoLinkFields;

            private HashSet<string> _pushRelationships;
            private Dictionary<string, HashSet<string>> _relationshipPushFieldMap;
            private readonly HashSet<RelationshipPushField> _dirtyRelationshipPushFields;

            private HashSet<string> _protectedFieldSet;
            /// <summary>
            /// Initialized inline, unlike the other lazy collections, so it is never null.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> _relatedIds = new Dictionary<string, HashSet<string>>();
            private List<DataLayer.Transaction.LinkOp> _linkOps;

            internal int Ordinal;
            /// <summary>
            /// Both checks are on by default, and each op can turn them off one at a time.
            /// </summary>
            public bool IsCheckContainersEnabled { get; internal set; } = true;
            internal bool IsRowConditionValidationEnabled { get; set; } = true;

            public MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData Relationship;
            public string OpRel2Name;
            public string OpRel2LinkDataRecID;
            public MetaDataDefinition.Revisions.R1.ReadOnly.IRel2MetaData OpRel2;

            /// <summary>
            /// Creates the operation for one record of tableRef and registers its position in the
            /// transaction. Inserts start Uninitialized, and every other kind starts Preprocessed.
            /// Only updates start marked for save. An unknown table or missing rule definition
            /// throws before any state is allocated.
            /// </summary>
            public ObjectOp(Kind opKind, string id, string tableRef, ObjectTransaction transaction, IEnumerable<string> forms = null)
            {
                _kind = opKind;
                Id = id;
                _transaction = transaction;
                _sessionContext = _transaction.SessionContext;
                _ruleOverrideForms = forms;
                _state = (opKind == Kind.Insert) ? OpState.Uninitialized : OpState.Preprocessed;
                IsForSave = (opKind == Kind.Update);
                
                MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData objMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, _sessionContext);
                
                if (objMeta == null)
                {
                    throw new Exception(S._S("Definition for business object {0} was not found.", tableRef));
                }
                // Table holds the metadata after calculated-rule expressions are prepared, not the
                // raw definition.
                Table = PrepareCalculatedRuleExpressions(objMeta);
                Rules = Meta.Readonly.Get<IRuleMetaData>(tableRef, _sessionContext).FilterDisabled(_sessionContext);

                if (Rules == null)
                {
                    throw new Exception(S._S("Rule definition for business object {0} was not found.", tableRef));
                }
                // Takes the transaction's current counter and advances it, so operations created
                // later get higher ordinals.
                Ordinal = transaction._ordinal++;
                Values = new Dictionary<string, FieldValue>();
                ModifiedFields = new HashSet<string>();
                Statement = new ObjectUpdate(_sessionContext);
                PreservedModifiedFields = new HashSet<string>();
                _dirtyCalculatedFields = new HashSet<string>();
                _dirtyOrderedCalculatedFields = new HashSet<string>();
                _dirtyRelationshipPushFields = new HashSet<RelationshipPushField>();
                _triggeredAutoFillFields = new HashSet<AutoFillField>();
                _dirtyAutoFillFields = new HashSet<AutoFillField>();
                _dirtyOrderedAutoFillFields = new List<AutoFillField>();
                _checkedValidatedFields = new HashSet<string>();
            }

            public string Id { get; private set; }

            public string ParentId { get; internal set; }

            /// <summary>
            /// Only real changes are applied and traced; the move back to Uninitialized is applied
            /// silently.
            /// </summary>
            internal OpState State
            {
                get => _state;
                set
                {
                    if (value != _state)
                    {
                        _state = value;
                        if (value != OpState.Uninitialized)
                        {
                            _transaction.TraceProcessingMessage("--{0} state changed to {1}", TraceId, value);
                        }
                    }
                }
            }

            /// <summary>
            /// Snapshot for serialization: Values gets only the fields with a current value, and
            /// PureValues gets only those with a neutral value. So a field with neither is absent
            /// from both.
            /// </summary>
            public DataObject ToDataObject()
            {
                return new DataObject(Table)
                {
                    RecordId = Id,
                    Values = new SerializableDictionary<string, object>(Values.Where(p => p.Value.HasCurrentValue).ToDictionary(p => p.Key, p => p.Value.Current)),
                    PureValues = new SerializableDictionary<string, object>(Values.Where(p => p.Value.HasNeutralValue).ToDictionary(p => p.Key, p => p.Value.Neutral))
                };
            }

            /// <summary>
            /// Both error lists are created on first access. The Has properties check them without
            /// allocating, so reading HasObjectErrors never creates a list.
            /// </summary>
            internal List<string> Errors
            {
                get { return _objectErrors ?? (_objectErrors = new List<string>()); }
            }

            internal List<FieldError> FieldErrors
            {
                get { return _fieldErrors ?? (_fieldErrors = new List<FieldError>()); }
            }

            internal bool HasObjectErrors
            {
                get { return _objectErrors != null && _objectErrors.Count > 0; }
            }

            internal bool HasFieldErrors
            {
                get { return _fieldErrors != null && _fieldErrors.Count > 0; }
            }

            /// <summary>
            /// Null when the primary-key field has no entry or its current value is not a string.
            /// </summary>
            public string RealId
            {
                get
                {
                    FieldValue field;
                    if (!Values.TryGetValue(Table.PrimaryKeyFieldRef, out field))
                    {
                        return null;
                    }
                    return field.Current as string;
                }
                internal set { GetFieldValue(Table.PrimaryKeyFieldRef).Current = value; }
            }

            public Kind OpKind
            {
                get { return _kind; }
                // Setting the same kind is a no-op. Switching to Insert resets State to
                // Uninitialized, so the op is processed again from the start. Switching to Update
                // marks it for save. Any other kind changes only the kind and leaves IsForSave as
                // it was.
                internal set
                {
                    if (value == _kind)
                    {
                        return;
                    }
                    _kind = value;
                    switch (value)
                    {
                        case Kind.Insert:
                            State = OpState.Uninitialized;
                            break;
                        case Kind.Update:
                            IsForSave = true;
                            break;
                    }
                }
            }

            internal IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData> Relationships
            {
                // Loaded once per op, using the transaction's connection, then reused.
                get { return (_relationships ?? (_relationships = Table.GetAllRelationships(_sessionContext, _transaction.GetConnection()))); }
            }

            /// <summary>
            /// Reverse map from a source field ref to the calculated fields whose expressions read
            /// it, built on first access. For example, if Total reads Price and Qty, the map is
            /// Price to {Total} and Qty to {Total}. A change to a source field can then look up
            /// what to recalculate.
            /// </summary>
            private Dictionary<string, HashSet<string>> CalculatedDependencies
            {
                get
                {
                    if (_calculatedDependencies == null)
                    {
                        _calculatedDependencies = new Dictionary<string, HashSet<string>>();
                        foreach (var calculatedField in Table.CalculatedRules.Where(p => p.Value.CalculatedExpression != null).Select(p => p.Key))
                        {
                            // A field that references itself is skipped, so it is never listed as
                            // its own dependent.
                            foreach (var fieldRef in Table.CalculatedRules[calculatedField].CalculatedExpression.FieldRefs.Where(f => f != calculatedField))
                            {
                                RelatedFieldReference relFieldRef;
                                HashSet<string> targets;
                                var evaluatedFieldRef = fieldRef;
                                if (RelatedFieldReference.Parse(Table, fieldRef, out relFieldRef, _sessionContext))
                                {
                                    // A reference through a relationship is keyed by that
                                    // relationship's foreign-key field, so changing the link
                                    // triggers recalculation. SingleOrDefault throws if more than
                                    // one relationship matches.
                                    var rel = Table.Relationships.SingleOrDefault(r => relFieldRef.IsMatchingRelationshipKey(r.Key));
                                    if (rel.Value != null && rel.Value.ForeignKey != null)
                                    {
                                        evaluatedFieldRef = rel.Value.ForeignKey.FKField;
                                    }
                                }
                                if (!_calculatedDependencies.TryGetValue(evaluatedFieldRef, out targets))
                                {
                                    MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field;
                                    // For a complex field, every component name and the complex
                                    // name itself share a single target set, so a change to any
                                    // part triggers the same calculated fields.
                                    if (Table.Fields.TryGetValue(evaluatedFieldRef, out field) && field.IsComplexField())
                                    {
                                        var fieldList = new List<string>(field.ComponentFieldNames()) { field.ComplexFieldName() };
                                        // Any stops at the first part already present and leaves
                                        // targets as that part's set; only when none is present is
                                        // a new set created.
                                        if (!fieldList.Any(f => _calculatedDependencies.TryGetValue(f, out targets)))
                                        {
                                            targets = new HashSet<string>();
                                        }
                                        // Parts already in the map keep their existing entry; only
                                        // missing parts are linked to the shared set.
                                        foreach (var componentField in fieldList.Where(f => !_calculatedDependencies.ContainsKey(f)))
                                        {
                                            _calculatedDependencies.Add(componentField, targets);
                                        }
                                    }
                                    else
                                    {
                                        targets = new HashSet<string>();
                                        _calculatedDependencies.Add(evaluatedFieldRef, targets);
                                    }
                                }
                                // Runs whether the set was found or created, so each dependency
                                // lands in exactly one target set.
                                targets.Add(calculatedField);
                            }
                        }
                    }
                    return _calculatedDependencies;
                }
            }

            internal HashSet<string> PreservedModifiedFields { get; private set; }

            internal HashSet<string> ModifiedFields { get; private set; }

            internal Dictionary<string, FieldValue> Values { get; private set; }

            private ObjectTransaction.ObjectOp.OpState _state;
            private Kind _kind;
            private int _typeIdentifier;
            private string _traceId;
            private IEnumerable<string> _ruleOverrideForms;
            private IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData> _relationships;
            private System.Collections.Generic.Dictionary<string, object> _dataFieldValues;
            private ObjectTableMap _statement;
            private ObjectQuery ValuesQuery;

        }
    }
}
