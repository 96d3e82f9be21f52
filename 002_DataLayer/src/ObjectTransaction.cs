/*
 * Collects pending object operations for one unit of work and tracks the prompts, validation
 * records, rule trace and database connection that go with them. Each object id maps to one
 * ObjectOp in Ops. AddObjectOp first registers an object as a plain reference. The AddInsert and
 * AddUpdate families then turn that reference into an insert or update with its own statement.
 * Child inserts also register the parent op and link the two through a relationship or Rel2. The
 * connection is either supplied by the caller or opened lazily by GetConnection. Dispose releases
 * the transaction and any connection this instance opened itself.
 */
using Newtonsoft.Json.Linq;
using DataLayer.Extensions;
using DataLayer.Mongo.Repository;
using DataLayer.Transaction;
using ServiceManager.Logging;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Shared;
using ServiceManager.Shared.MetaData;
using ServiceManager.Shared.MetaData.Extensions;
using ServiceManager.Telemetry.Common;
using SaaS;
using SaaS.ComponentConfigDefinition;
using SaaS.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Captured once, in UTC, when the constructor runs.
        /// </summary>
        private readonly DateTime _initializationTimeStamp;
        /// <summary>
        /// Backing field for State; the constructor writes it directly, while later changes through
        /// State can add a rule trace entry.
        /// </summary>
        private TransactionState _state;
        private IConnection _connection;
        /// <summary>
        /// Set to true only when GetConnection opened the connection itself, so Dispose closes and
        /// disposes only connections this instance owns and leaves caller-supplied ones open.
        /// </summary>
        private bool _isOwnConnection;
        /// <summary>
        /// Disposed and cleared in Dispose, so a second Dispose call skips it.
        /// </summary>
        private ITransaction _transaction;
        /// <summary>
        /// When set, GetConnection builds its connection from these parameters instead of from the
        /// session context.
        /// </summary>
        private readonly ConnectionParams _connectionParams = null;

        /// <summary>
        /// Dictionary that pulls a list of business rules per type. This dictionary is loaded up when the RuleTracing is enabled (this is done to prevent the extra query from running on every client call when RuleTracing is not enabled).
        /// </summary>
        private readonly Dictionary<string, List<BusinessRuleDef>> BusinessRulesPerType = new SaasDictionary<string, List<BusinessRuleDef>> { DictionaryName = "Business Rules per Type", KeyNotFoundExceptionMessage = "Business rule was not found." };
        /// <summary>
        /// Dictionary that holds all the business rules that fired. This dictionary is used to show in the rule tracing the list of business rules that fired
        /// </summary>
        private readonly Dictionary<string, List<BusinessRuleDef>> BusinessRulesPerInstance = new SaasDictionary<string, List<BusinessRuleDef>> { DictionaryName = "Business Rules per Instance", KeyNotFoundExceptionMessage = "Business rule was not found." };

        /// <summary>Relationship to actions which were triggered by operations.</summary>
        private readonly List<RelationshipAction> _triggeredRelationshipActions = new List<RelationshipAction>();

        /// <summary>List of quick actions to execute on commit.</summary>
        protected readonly List<QuickActionCall> _commitActions = new List<QuickActionCall>();


        /// <summary>List of prompts.</summary>
        private List<PromptData> _promptParams;
        /// <summary>
        /// The getter creates an empty list on first use, so callers never receive null and can add
        /// to it directly.
        /// </summary>
        public List<PromptData> PromptParams
        {
            get
            {
                return _promptParams ?? (_promptParams = new List<PromptData>());
            }
            set
            {
                // Assigning null clears the list; the next get then starts a fresh empty list.
                if (value == null)
                {
                    _promptParams = null;
                    return;
                }
                var set = new HashSet<PromptData>();
                // Walks the input backwards and puts each item into a HashSet, which keeps the
                // first item it sees for each PromptData equality, so the last duplicate in the
                // input wins; for example, in [A1, B, A2] where A1 equals A2, A2 and B are kept.
                for (int i = value.Count - 1; i >= 0; i--)
                {
                    set.Add(value[i]);
                }
                _promptParams = new List<PromptData>(set);
            }
        }


        /// <summary>List of validation records.</summary>
        private HashSet<ValidationRecord> _validationRecords;
        /// <summary>
        /// Created on first access, so it is never null to callers, and the set type holds at most
        /// one of each equal ValidationRecord.
        /// </summary>
        internal HashSet<ValidationRecord> ValidationRecords
        {
            get
            {
                return _validationRecords ?? (_validationRecords = new HashSet<ValidationRecord>());
            }
        }

        ///<summary>Should we assign null to link fields for service catalog navigation? (default = no)</summary>
        protected bool ServiceCatalogAssignNullToLinkFields = false;
        ///<summary>Should we assign value to local fields for service catalog navigation? (default = yes)</summary>
        protected bool ServiceCatalogAssignValueToLocalFields = true;

        /// <summary>
        /// Reset to zero by the constructor.
        /// </summary>
        int _ordinal = 0;

        /// <summary>Rule tracing.</summary>
        private IRuleTrace _ruleTrace;

        /// <summary>Primary object type.</summary>
        private readonly string _primaryObjectType;

        private bool _isArchiveOp = false;
        /// <summary>
        /// Only SetExternalDataSynchronization sets this, and it only sets it to true.
        /// </summary>
        private bool _isExternalDataSynchronization = false;
        #region Logger
        private readonly LoggingContext _loggingContext;

        private readonly IIncidentCorrelationRepo _incidentCorrelationRepo;
        private const string ENABLE_INCIDENTCORRELATION = "EnableIncidentCorrelation";
        #endregion

        /// <summary>
        /// sessionContext must not be null, because its application id is read here for the logging
        /// context. The state field is set directly rather than through State, so no rule tracer is
        /// created and no trace line is written during construction. A null connection is opened
        /// later by GetConnection.
        /// </summary>
        public ObjectTransaction(ISessionContext sessionContext, IConnection connection = null, ConnectionParams connectionParams = null, string primaryObjectType = null)
        {
            SessionContext = sessionContext;
            _connection = connection;
            // Ops receives this transaction as its owner, so the ops it holds can reach back to
            // it.
            Ops = new ObjectOpDictionary(this);
            _ordinal = 0;
            _state = TransactionState.Initialization;
            _initializationTimeStamp = DateTime.UtcNow;
            _connectionParams = connectionParams;
            _primaryObjectType = primaryObjectType;
            _loggingContext = new LoggingContext(SessionContext.ApplicationID());
        }


        public ISessionContext SessionContext { get; private set; }
        public SaveAndActionResponse Response { get; set; }
        public AttachmentsConfiguration AttachmentsConfiguration { get; set; }

        /// <summary>
        /// Current Item (Field, Image, etc) that is being executed. Used for error message display.
        /// </summary>
        public string CurrentCollectionItem { get; set; }


        public ObjectOpDictionary Ops { get; private set; }
        /// <summary>
        /// The getter is protected, so outside code can set this flag but cannot read it.
        /// </summary>
        public bool IsCallerHandlingSqlConstraintExceptions { protected get; set; }
        /// <summary>
        /// Set only by CreateAfterCommitTransaction.
        /// </summary>
        public bool IsAfterCommitTransaction { get; private set; }
        public bool IsServiceBusSynchronizationContext { get; set; }


        /// <summary>
        /// Returns rule tracing object.
        /// </summary>
        public IRuleTrace RuleTracer
        {
            get
            {
                // Created on first use and tied to the session's application id; State and Dispose
                // both reach the tracer through this property.
                return _ruleTrace ?? (_ruleTrace = new RuleTrace(this.SessionContext.ApplicationID()));
            }
        }

        private TransactionState State
        {
            get { return _state; }
            // When tenant rule tracing is on, every state change is written to the trace at the
            // current indentation before the new value is stored.
            set
            {
                if (RuleTracer.IsTenantRuleTraceEnabled())
                {
                    RuleTracer.AddItem("{0}--Transaction state changed to {1}<br>", RuleTracer.Indentation, value);
                }
                _state = value;
            }
        }

        /// <summary>
        /// The child gets only the parent's session context. It gets no connection, connection
        /// parameters or primary object type, so it opens its own connection on first use. The
        /// guard keeps after-commit transactions to a single level below a normal one.
        /// </summary>
        public static ObjectTransaction CreateAfterCommitTransaction(ObjectTransaction parentTransaction)
        {
            if (parentTransaction.IsAfterCommitTransaction)
            {
                throw new ObjectTransactionException(S._E("Creation of a new after-commit transaction from parent transaction that is already an after-commit transaction is not allowed."));
            }
            var transaction = new ObjectTransaction(parentTransaction.SessionContext);
            transaction.IsAfterCommitTransaction = true;
            return transaction;
        }

        /// <summary>
        /// Opens the connection on first call and reuses it afterwards. With a connection passed to
        /// the constructor, this simply returns it and ownership stays with the caller.
        /// </summary>
        public IConnection GetConnection()
        {
            if (_connection == null)
            {
                _connection = _connectionParams == null ? new Connection(SessionContext) : new Connection(_connectionParams);
                _isOwnConnection = true;
            }
            return _connection;
        }

        public virtual void Dispose()
        {
            // The rule trace is logged first, while the transaction and connection are still in
            // place.
            LogRuleTrace(null, null, null);

            if (_transaction != null)
            {
                _transaction.Dispose();
                _transaction = null;
            }
            // Only connections opened by GetConnection are closed and disposed here; fields are
            // nulled so repeated Dispose calls do nothing more.
            if (_connection != null && _isOwnConnection)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Treats null, and strings that are empty or only whitespace, as empty; every other value,
        /// including 0 or a non-string object, counts as not empty. For example, "  " gives true
        /// and 0 gives false.
        /// </summary>
        public static bool ValueIsEmpty(object value)
        {
            return value == null || (value is string && String.IsNullOrWhiteSpace((string)value));
        }

        /// <summary>
        /// Runs a query only when both object types are non-empty and both ids are valid record
        /// ids; otherwise it returns false without touching the database. The query joins the
        /// object table to the matched table through relationshipTag, filters on both RecIds, and
        /// reports whether any row exists.
        /// </summary>
        private static bool IsLinked(string objectType, string matchedObjectType, string objectRecId, string matchedRecId, string relationshipTag, ISessionContext sessionContext, IConnection connection)
        {
            string objectId = objectRecId, matchedObjectId = matchedRecId;
            if (!String.IsNullOrEmpty(objectType) && !String.IsNullOrEmpty(matchedObjectType) &&
                objectId.IsValidRecId() &&
                matchedObjectId.IsValidRecId())
            {
                var qr = new ObjectQuery(sessionContext) { Connection = connection };
                var table = qr.AddTable(objectType);
                var matchedTable = qr.AddRelatedTable("MatchedObjectTable", matchedObjectType, table, relationshipTag);
                var objectIdField = qr.AddField(table.TableKey, "RecId");
                var matchedObjectIdField = qr.AddField(matchedTable.TableKey, "RecId");
                qr.AddWhere(p => p.of[objectIdField] == objectRecId);
                qr.AddWhere(p => p.of[matchedObjectIdField] == matchedRecId);
                return qr.Any();
            }
            return false;
        }

        public static bool IsLinked(string objectType, string matchedObjectType, string objectRecId, string matchedRecId, string relationshipTag, ISessionContext sessionContext)
        {
            // The ids are checked before the connection is opened, so invalid ids cost no
            // connection. Each call opens and disposes its own connection.
            if (objectRecId.IsValidRecId() && matchedRecId.IsValidRecId())
            {
                using (var connection = new Connection(sessionContext))
                {
                    return IsLinked(objectType, matchedObjectType, objectRecId, matchedRecId, relationshipTag, sessionContext, connection);
                }
            }
            return false;
        }

        public void SetExternalDataSynchronization()
        {
            this._isExternalDataSynchronization = true;
        }

        /// <summary>
        /// When an op already exists for objectId, it is returned after the type checks, with its
        /// kind and state left as they were. Otherwise a new Refer op is created and added. A
        /// differing tableRef is rejected for a group-base op whose conversion to that concrete
        /// type fails, and for any op when at least one non-empty form name is given.
        /// </summary>
        public ObjectOp AddObjectOp(string tableRef, string objectId, IEnumerable<string> formList)
        {
            ObjectOp op;
            if (Ops.TryGetValue(objectId, out op))
            {
                if (op.Table.IsGroupBase() && op.Table.TableRef != tableRef &&
                    !op.TransformToConcreteType(tableRef))
                {
                    throw new ObjectTransactionException(S._E("Cannot insert ObjectOp (id={0}) second time with different type '{1}' from previously added type {2}.", null, objectId, tableRef, op.Table.TableRef));
                }
                // With no form names, or only empty ones, a tableRef that differs from the
                // existing op's table passes this check and the existing op is returned.
                if (formList.Any(f => !string.IsNullOrEmpty(f)) && tableRef != op.Table.TableRef)
                {
                    throw new ObjectTransactionException(S._E("Cannot insert ObjectOp (id={0}) second time with different type '{1}' from previously added type {2}.", null, objectId, tableRef, op.Table.TableRef));
                }
            }
            else
            {
                // Null and new record ids skip the concrete-type lookup; for existing records of a
                // group-base table, the concrete type found for the RecId replaces tableRef, and
                // tableRef is kept when none is found.
                if (!DataModel.IsNullRecordId(objectId) && !DataModel.IsNewRecordId(objectId))
                {
                    var tableData = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
                    if (tableData.ObjectType == ObjectType.GroupBase)
                    {
                        var concreteType = tableData.GetConcreteTypeByRecId(objectId, SessionContext);
                        tableRef = string.IsNullOrEmpty(concreteType) ? tableRef : concreteType;
                    }
                }

                op = new ObjectOp(ObjectOp.Kind.Refer, objectId, tableRef, this, formList);
                Ops.Add(objectId, op);
            }
            return op;
        }

        /// <summary>
        /// Adds object op as reference.
        /// </summary>
        /// <param name="tableRef">Object table reference.</param>
        /// <param name="objectId">Object id.</param>
        /// <param name="formList">Optional array of form names.</param>
        /// <returns>ObjectOp.</returns>
        public ObjectOp AddObjectOp(string tableRef, string objectId, params string[] formList)
        {
            return AddObjectOp(tableRef, objectId, (IEnumerable<string>)formList);
        }

        /// <summary>
        /// Adds dynamic prompt.
        /// </summary>
        /// <param name="promptData"></param>
        /// <param name="objectId"></param>
        internal void AddPromptData(PromptData promptData, string objectId)
        {
            // An existing prompt is matched with PromptData.Equals. It is left alone, and nothing
            // is traced, when its Value and IsNewPrompt already match. Otherwise it is removed and
            // the new prompt is appended at the end of the list.
            PromptData existingPrompt = PromptParams.FirstOrDefault(p => p.Equals(promptData));
            if (existingPrompt != null)
            {
                if (existingPrompt.Value == promptData.Value && existingPrompt.IsNewPrompt == promptData.IsNewPrompt)
                {
                    return;
                }
                PromptParams.Remove(existingPrompt);
            }
            PromptParams.Add(promptData);

            ObjectOp op;
            // Tracing happens only when objectId names an op that is already in Ops.
            if (objectId != null && Ops.TryGetValue(objectId, out op) && op != null)
            {
                TracePromptData(op, promptData.FieldName);
            }
        }


        public ObjectOp AddInsert(bool initializeFields, string tableRef, string objectId, params string[] formNames)
        {
            return AddInsertInternal(initializeFields, tableRef, objectId, formNames);
        }

        public ObjectOp AddInsert(bool initializeFields, string tableRef, string objectId, IEnumerable<string> formNames)
        {
            return AddInsertInternal(initializeFields, tableRef, objectId, formNames);
        }

        public void AddInsert(bool initializeFields, string tableRef, string objectId, IEnumerable<KeyValuePair<string, object>> values,
            SaveResponseErrors errors)
        {
            // Creates the insert op first, so the op exists before the values are applied; field
            // errors are collected into errors rather than thrown here.
            AddInsert(initializeFields, tableRef, objectId);
            SetUpdateFieldsInternal(objectId, values, errors, null, null, null, initializeFields);
        }


        protected void AddInsert(bool initializeFields, string tableRef, string objectId, TranslationTable translationTable,
            SaveResponseErrors errors)
        {
            AddInsert(initializeFields, tableRef, objectId);
            SetUpdateLocalizedFields(initializeFields, objectId, translationTable, errors);
        }

        /// <summary>
        /// Creates the child insert op and then registers and links its parent through
        /// relationshipTag.
        /// </summary>
        public void AddInsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag, params string[] formNames)
        {
            var op = AddInsertInternal(initializeFields, tableRef, objectId, formNames);
            AddParentOp(parentTableRef, parentId, relationshipTag, op);
        }

        public void AddInsertChild(bool initializeFields, SaveDataItem saveDataItem)
        {
            this.AddInsertChild(initializeFields, saveDataItem.objectType, saveDataItem.objectId, saveDataItem.masterObjectType, saveDataItem.masterObjectId, saveDataItem.relationshipTag);
        }

        /// <summary>
        /// Adds insert op.
        /// </summary>
        /// <param name="initializeFields">Should fields be initialized with null or 0.</param>
        /// <param name="tableRef">Table reference aka TableMetaData.AlternateKey.</param>
        /// <param name="objectId">Object Id for new object.</param>
        /// <param name="formNames">Form Name to use to load Ops Values.</param>
        /// <returns>Newly create ObjectOp instance.</returns>
        private ObjectOp AddInsertInternal(bool initializeFields, string tableRef, string objectId, params string[] formNames)
        {
            return AddInsertInternal(initializeFields, tableRef, objectId, (IEnumerable<string>)formNames);
        }

        /// <summary>
        /// Adds insert op.
        /// </summary>
        /// <param name="initializeFields">Should fields be initialized with null or 0.</param>
        /// <param name="tableRef">Table reference aka TableMetaData.AlternateKey.</param>
        /// <param name="objectId">Object Id for new object.</param>
        /// <param name="formNames">Form Name to use to load Ops Values.</param>
        /// <returns>Newly create ObjectOp instance.</returns>
        private ObjectOp AddInsertInternal(bool initializeFields, string tableRef, string objectId, IEnumerable<string> formNames)
        {
            // Only an op that is still a plain Refer can become an insert. An id already marked
            // Insert or Update makes this throw, so the same new id cannot be inserted twice.
            var op = AddObjectOp(tableRef, objectId, formNames);
            if (op.OpKind != ObjectOp.Kind.Refer)
            {
                throw new ObjectTransactionException(S._E("Cannot insert new ObjectOp {0} as it has been previously added and modified.", op));
            }

            op.OpKind = ObjectOp.Kind.Insert;
            op.Statement = new ObjectInsert(SessionContext);
            // Uses op.Table rather than the tableRef argument, because AddObjectOp may have
            // swapped a group-base type for its concrete type.
            op.Statement.AddTable(op.Table.TableRef);
            // When initializeFields is false the op is marked Initialized here; otherwise it keeps
            // the state it was given by AddObjectOp.
            if (!initializeFields)
            {
                op.State = ObjectOp.OpState.Initialized;
            }
            op.IsSaveReady = false;
            return op;
        }


        /// <summary>
        /// Registers the parent as an op, or reuses it, and resolves the relationship from the
        /// parent's table to the child's, treating a null tag as empty. Throws when no relationship
        /// matches. Returns the parent op.
        /// </summary>
        private ObjectOp AddParentOp(string parentTableRef, string parentId, string relationshipTag, ObjectOp op)
        {
            ObjectOp parentOp = AddObjectOp(parentTableRef, parentId);
            relationshipTag = relationshipTag ?? "";
            IRelationshipMetaData relationship = 
    parentOp.Table.FindRelationship(SessionContext, op.Table, relationshipTag);
            if (relationship == null)
            {
                throw new ObjectTransactionException(S._E("Unable to find relationship between '{0}' and '{1}' with relationship tag '{2}'.", null, parentOp.Table.DesignerName, op.Table.DesignerName, relationshipTag));
            }
            // An explicit link op is added only for a foreign-key relationship that is not in the
            // normal direction and has Has cardinality on either side; in every other case the
            // link is only traced.
            if (relationship.Implementation == RelationshipImplementation.ForeignKey && !relationship.IsNormalDirection() &&
                (relationship.HereCardinality == RelationshipCardinality.Has ||
                 relationship.ThereCardinality == RelationshipCardinality.Has))
            {
                AddLinkOp(true, LinkOp.Kind.Link, parentTableRef, parentId, op.Table.TableRef, op.Id, relationshipTag);
            }
            else
            {
                TraceLinkOp(LinkOp.Kind.Link, parentOp, op, relationship.DesignerName);
            }
            op.ParentId = parentOp.Id;
            op.Relationship = relationship;
            Link(op, parentOp, relationshipTag);
            if (op.Relationship.ForeignKey != null)
            {
                // When relationship is implemented through foreign key, the link field needs to be set on the child insert, even if
                // the link was not explicitly made through AddInsertChild.
                var oppositeRelationships = op.Table.FindRelationshipsByForeignKey(SessionContext, parentOp.Table, FieldRefOrigin.ToThisRecord(op.Relationship.ForeignKey.FKField)).Where(r => r.DesignerName != op.Relationship.DesignerName);
                // Other relationships from the child table to the parent table that use the same
                // foreign-key field are linked too, so the link field is set under each tag; the
                // relationship already linked above is excluded by designer name.
                foreach (var oppositeRelationship in oppositeRelationships.ToList()) //same relationships may exists on tables that have common fields 
                {
                    Link(op, parentOp, oppositeRelationship.Tag);
                }
            }
            return parentOp;
        }

        public void AddInsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag,
            IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors)
        {
            AddInsertChild(initializeFields, tableRef, objectId, parentTableRef, parentId, relationshipTag);
            SetUpdateFieldsInternal(objectId, values, errors, null, null, null, initializeFields);
        }

        public void AddRel2InsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string rel2Name, string rel2LinkDataRecID)
        {
            // Passes an empty form name, which AddObjectOp's form check treats as no form.
            AddInsertRel2Child(initializeFields, tableRef, objectId, parentTableRef, parentId, rel2Name, rel2LinkDataRecID, string.Empty);
        }

        /// <summary>
        /// Adds insert rel2 child op.
        /// </summary>
        /// <param name="initializeFields"></param>
        /// <param name="tableRef">Table reference aka TableMetaData.AlternateKey.</param>
        /// <param name="objectId"></param>
        /// <param name="parentTableRef">Table reference aka TableMetaData.AlternateKey.</param>
        /// <param name="parentId"></param>
        /// <param name="rel2Name"></param>
        /// <param name="rel2LinkDataRecID"></param>
        /// <param name="formDef"></param>
        private void AddInsertRel2Child(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string rel2Name, string rel2LinkDataRecID, string formDef)
        {
            // Makes the child an insert op before the parent is registered; a child that was
            // already added and modified makes this throw.
            ObjectOp op = AddInsertInternal(initializeFields, tableRef, objectId, formDef);
            
            //Get Parent from ObjectOp at any point, so we need to set Op.ParentID
            ObjectOp parentOp = AddObjectOp(parentTableRef, parentId);
            // ParentId takes the parentId argument as given, unlike AddParentOp, which copies the
            // parent op's id.
            op.ParentId = parentId;

            RelatedTableSpecifier relatedTableSpecifier = RelatedTableSpecifier.MakeRel2(parentOp.Table, rel2Name);
            IRel2MetaData rel2 = parentOp.Table.Rel2[relatedTableSpecifier.Rel2Name];

            op.OpRel2Name = rel2Name;
            op.OpRel2LinkDataRecID = rel2LinkDataRecID;
            op.OpRel2 = rel2;

            // The child's table must map to the same database table as the Rel2 target; otherwise
            // the insert is rejected with the allowed target type in the message.
            if (!op.Table.IsSameDbTable(relatedTableSpecifier.TableRef))
            {
                throw new ObjectTransactionException(S._E("Cannot add child business object {0} to {1} via relationship {2} as it is restricted to {3} types only.", null, op.Table.DesignerName, parentOp, rel2Name, rel2.TableRefThere));
            }
            // Links from parent to child through the Rel2 specifier, the reverse argument order of
            // the relationship Link call in AddParentOp.
            Link(parentOp, op, relatedTableSpecifier);
        }

        public void AddInsertRel2Child(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string rel2Name, string rel2LinkDataRecID,
            IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors)
        {
            // Field values are applied only after the op and its Rel2 link exist.
            AddRel2InsertChild(initializeFields, tableRef, objectId, parentTableRef, parentId, rel2Name, rel2LinkDataRecID);
            SetUpdateFieldsInternal(objectId, values, errors, null, null, null, initializeFields);
        }

        public void AddUpdate(string tableRef, string objectId, IEnumerable<string> fields, IEnumerable<string> formNames = null)
        {
            // Field names are passed through unchanged by the identity delegate.
            AddUpdate<string>(tableRef, objectId, fields, s => s, formNames);
        }

        public void AddUpdate(string tableRef, string objectId, FieldTranslation fieldTranslation,
            SaveResponseErrors errors)
        {
            // Registers only the translated field for update, then writes its localized value.
            this.AddUpdate(tableRef, objectId, new[] { fieldTranslation.FieldName });
            SetUpdateLocalizedField(true, objectId, fieldTranslation, errors);
        }
        public void AddUpdate(string tableRef, string objectId, TranslationTable fieldTranslationsTable,
            SaveResponseErrors errors)
        {
            AddUpdate(tableRef, objectId, fieldTranslationsTable.FieldTranslations.Select(fieldTranslation => fieldTranslation.FieldName));
            SetUpdateLocalizedFields(true, objectId, fieldTranslationsTable, errors);
        }


        public void AddUpdate(string tableRef, string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors)
        {
            // The keys of values become the fields to update before the values themselves are
            // applied.
            AddUpdate(tableRef, objectId, values.Select(p => p.Key));
            SetUpdateFieldsInternal(objectId, values, errors, null, null, null, true);
        }

        /// <summary>
        /// A Refer op becomes an Update with a new ObjectUpdate statement. An op that is already
        /// Update just gains more fields. An op that is already an Insert is left alone, so calling
        /// AddUpdate after AddInsert for the same id adds no update fields here.
        /// </summary>
        public void AddUpdate<T>(string tableRef, string objectId, IEnumerable<T> fields, Func<T, string> getFieldNameDelegate, IEnumerable<string> formNames = null)
        {
            // A null formNames becomes EmptyStringArr, so AddObjectOp always receives a sequence
            // it can enumerate.
            ObjectOp op = AddObjectOp(tableRef, objectId, formNames == null ? EmptyStringArr : formNames.ToArray());
            if (op.OpKind == ObjectOp.Kind.Refer)
            {
                op.OpKind = ObjectOp.Kind.Update;
                if (!op.Table.Is(tableRef))
                {
                    throw new Exception(string.Format("AddUpdate: tableRef {0} doesn't match op's tableRef {1}", tableRef, op.Table.TableRef));
                }

                // Ops that have already reached Fetched or a later state keep that state; earlier
                // ones are set to Initialized.
                if (op.State < ObjectOp.OpState.Fetched)
                {
                    op.State = ObjectOp.OpState.Initialized;
                }

                op.Statement = new ObjectUpdate(SessionContext);
                op.Statement.AddTable(op.Table.TableRef);
            }

            if (op.OpKind == ObjectOp.Kind.Update)
            {
                EnsureFieldsForUpdate(objectId, fields, getFieldNameDelegate);
            }
        }
    }
}
