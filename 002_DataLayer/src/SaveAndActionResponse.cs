/*
 * Collects the outcome of a save or action run: a status string, errors and warnings, prompts to
 * show, and dictionaries of created, linked, deleted and updated objects keyed by object id.
 * Status is derived on read from the errors object. A response error forces "error", otherwise a
 * pending prompt forces "prompt", otherwise the stored value is returned. Callers fill the
 * response through helper methods, several of which create the dictionary they write to on first
 * use, while LoadFromObject takes over another response's members by assignment. Adding an error
 * clears the prompt flag, and prompts are only flagged while no response errors exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Xml.Serialization;
using SaaS.Shared;
using DataLayer;

namespace DataLayer
{
    public class SaveAndActionResponse
    {
        /// <summary>
        /// Creates errors, promptParams and DeletedObjects up front because the status getter,
        /// AddPromptRequiredData and InsertDelete use them without creating them.
        /// </summary>
        public SaveAndActionResponse()
        {
            this.status = SaveAndActionResponse.statusOK;
            this.errors = new SaveResponseErrors();
            this.objectValues = new SerializableDictionary<string, SerializableDictionary<string, Object>>() { DictionaryName = "Object values", KeyNotFoundExceptionMessage = "Object value was not found" };
            this.promptParams = new List<PromptData>();
            this.DeletedObjects = new SerializableDictionary<string, SaveDataItem>();
        }

        public const string statusOK = "OK";
        public const string statusPrompt = "prompt";
        public const string statusError = "error";
        private string _status = statusOK;
        /// <summary>
        /// The getter writes the derived value back into _status, so a prompt or error seen once
        /// stays stored until status is assigned again, as the IsPromptRequired setter does.
        /// </summary>
        public string status
        {
            get
            {
                if (errors != null && errors.HasResponseErrors())
                {
                    _status = statusError;
                }
                else if (IsPromptRequired)
                {
                    _status = SaveAndActionResponse.statusPrompt;
                }
                return this._status;
            }
            set { this._status = value; }
        }

        /// <summary>
        /// Reads the derived status, so it returns false whenever errors reports response errors or
        /// a prompt is pending, whatever value was last assigned.
        /// </summary>
        public bool OK()
        {
            return this.status == SaveAndActionResponse.statusOK;
        }

        private string _parentActionExecutionInstanceId;
        /// <summary>
        /// The first read while the field is null or empty generates a GUID string and keeps it, so
        /// later reads return the same id. Assigning null or empty makes the next read generate a
        /// new one.
        /// </summary>
        public string parentActionExecutionInstanceId
        {
            get
            {
                if (string.IsNullOrEmpty(_parentActionExecutionInstanceId))
                {
                    _parentActionExecutionInstanceId = Guid.NewGuid().ToString();
                }
                return _parentActionExecutionInstanceId;
            }
            set
            {
                _parentActionExecutionInstanceId = value;
            }
        }

        internal SerializableDictionary<string, SaveDataItem> _linkObjects;
        /// <summary>
        /// Never returns null. Assigning null only makes the next read create an empty dictionary.
        /// </summary>
        public SerializableDictionary<string, SaveDataItem> linkObjects
        {
            get
            {
                return _linkObjects ?? (_linkObjects = new SerializableDictionary<string, SaveDataItem> { DictionaryName = "Link objects", KeyNotFoundExceptionMessage = "Link object was not found." });
            }
            set
            {
                _linkObjects = value;
            }
        }

        public SerializableDictionary<string, SaveDataItem> DeletedObjects { get; set; }

        public SaveResponseErrors errors;
        public bool saved;
        public SerializableDictionary<string, SerializableDictionary<string, Object>> objectValues;
        /// <summary>
        /// Keys are the ids passed to AddRealId and values the matching real ids.
        /// GetIdsForObjectByType matches these keys against action-created object ids.
        /// </summary>
        public SerializableDictionary<string, string> newObjectIds;
        public SerializableDictionary<string, SerializableDictionary<string, object>> newObjectValues;
        public SerializableDictionary<string, SerializableDictionary<string, object>> newObjectPureValues;
        public SerializableDictionary<string, string> newObjectTypes;
        public SerializableDictionary<string, SaveDataItem> actionCreatedObjects;
        public String insertedId;
        public String mainId;
        public List<PromptData> promptParams;
        public SerializableDictionary<string, object> additionalPromptParams;

        public SerializableDictionary<string, Dictionary<string, string>> newObjectRelationships;
        public SerializableDictionary<string, DataObject> actionReferredObjects;
        public List<object[]> PostActions = new List<object[]>();
        public SerializableDictionary<string, object> popupValues;
        public bool recentlyItemsAdded;
        public List<string> actionProcessedGridRecords;

        /// <summary>
        /// Holds the per-object value and pure-value dictionaries that UpdateClientObject finds or
        /// creates for one object id, so AddNewValue can fill them.
        /// </summary>
        public class NewObjectValues
        {
            public Dictionary<string, object> values;
            public Dictionary<string, object> pureValues;

            /// <summary>
            /// Only the first value recorded for a field is kept, and later calls for the same
            /// field do nothing. When a session context with a non-default language pack is given
            /// and op has a current value for the field, that value replaces the one passed in. A
            /// pure value is recorded only for fields listed in op.Table.ValidatedFields.
            /// </summary>
            internal void AddNewValue(string fieldName, object value, ObjectTransaction.ObjectOp op, ISessionContext sessionContext = null)
            {
                if (!values.ContainsKey(fieldName))
                {
                    object currentValue;
                    if (sessionContext != null && !sessionContext.IsDefaultLanguagePack() && op.TryGetCurrentValue(fieldName, out currentValue))
                    {
                        value = currentValue;
                    }

                    values.Add(fieldName, value);
                    if (op.Table.ValidatedFields.ContainsKey(fieldName))
                    {
                        ObjectTransaction.ObjectOp.FieldValue fieldValue;
                        // The pure value falls back in order: the field's neutral value if it has
                        // one, then the statement's raw value for the field, then the value just
                        // stored in values.
                        object pureValue = op.TryGetFieldValue(fieldName, out fieldValue) && fieldValue.HasNeutralValue ? fieldValue.Neutral : (op.Statement.Values.TryGetValue(fieldName, out pureValue) ? pureValue : value);
                        pureValues.Add(fieldName, pureValue);
                    }
                }
            }
        }

        /// <summary>
        /// Records the object's type and relationships, overwriting earlier entries for the same
        /// id. It then reuses or creates the per-object value dictionaries, so repeated calls for
        /// one object add to the same maps. Related objects the client has no data for are attached
        /// as well. The returned holder is what AddNewValue writes through.
        /// </summary>
        public NewObjectValues UpdateClientObject(string objectId, string objectType, Dictionary<string, string> objectRelationships, ObjectTransaction transaction, Func<string, IDictionary<string, object>> getClientData)
        {
            newObjectTypes = newObjectTypes ?? new SerializableDictionary<string, string>() { DictionaryName = "New object types", KeyNotFoundExceptionMessage = "New object type was not found." };
            newObjectTypes[objectId] = objectType;

            newObjectValues = newObjectValues ?? new SerializableDictionary<string, SerializableDictionary<string, object>>() { DictionaryName = "New object values", KeyNotFoundExceptionMessage = "New object value was not found." };
            newObjectPureValues = newObjectPureValues ?? new SerializableDictionary<string, SerializableDictionary<string, object>>() { DictionaryName = "New object pure values", KeyNotFoundExceptionMessage = "New object pure value was not found." };

            SerializableDictionary<string, object> values;
            if (!newObjectValues.TryGetValue(objectId, out values))
            {
                values = new SerializableDictionary<string, object> { DictionaryName = "Object values", KeyNotFoundExceptionMessage = "Object value was not found." };
                newObjectValues.Add(objectId, values);
            }
            SerializableDictionary<string, object> pureValues;
            if (!newObjectPureValues.TryGetValue(objectId, out pureValues))
            {
                pureValues = new SerializableDictionary<string, object> { DictionaryName = "Object pure values", KeyNotFoundExceptionMessage = "Object pure value was not found." };
                newObjectPureValues.Add(objectId, pureValues);
            }

            newObjectRelationships = newObjectRelationships ?? new SerializableDictionary<string, Dictionary<string, string>>() { DictionaryName = "New object relationships", KeyNotFoundExceptionMessage = "New object relationship was not found." };
            newObjectRelationships[objectId] = objectRelationships;

            // Only non-null related ids for which getClientData returns null are visited. An id
            // that is also found in transaction.Ops is added to actionReferredObjects with its own
            // relationships, and any other id is skipped.
            foreach (string relatedId in objectRelationships.Values.Where(relatedId => relatedId != null && getClientData(relatedId) == null))
            {
                ObjectTransaction.ObjectOp op;
                if (transaction.Ops.TryGetValue(relatedId, out op))
                {
                    actionReferredObjects = actionReferredObjects ?? new SerializableDictionary<string, DataObject>() { DictionaryName = "Action reffered objects", KeyNotFoundExceptionMessage = "Action reffered object was not found." };
                    actionReferredObjects[relatedId] = op.ToDataObject();
                    newObjectRelationships[relatedId] = op.GetClassicRelatedIdsDictionary();
                }
            }
            return new NewObjectValues { values = values, pureValues = pureValues };
        }

        public void InsertClientObject(string objectId, string objectType, DataModel currentData, IDictionary<string, object> values, string masterObjectId, string masterObjectType, string relationshipTag, string saveItemRel2Name)
        {
            // Unlike InsertObjectLink and InsertDelete, the Add below is not guarded by a
            // ContainsKey check.
            actionCreatedObjects = actionCreatedObjects ?? new SerializableDictionary<string, SaveDataItem>() { DictionaryName = "Action created object", KeyNotFoundExceptionMessage = "Action created object was not found." };

            actionCreatedObjects.Add(objectId, new SaveDataItem { objectId = objectId, objectType = objectType, values = new SerializableDictionary<string, Object>(values) { DictionaryName = "Action created object values", KeyNotFoundExceptionMessage = "Action created object value was not found." }, masterObjectId = masterObjectId, masterObjectType = masterObjectType, relationshipTag = relationshipTag, saveItemRel2Name = saveItemRel2Name, currentData = currentData });
        }

        /// <summary>
        /// Normally op is the source and linkOp.TargetId names the target, and IsOrderSwapped
        /// reverses the two. The TargetId op is read with the indexer, so it is expected to be
        /// present in transaction.Ops.
        /// </summary>
        internal void InsertObjectLink(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, Transaction.LinkOp linkOp)
        {
            var sourceOp = linkOp.IsOrderSwapped ? transaction.Ops[linkOp.TargetId] : op;
            var targetOp = linkOp.IsOrderSwapped ? op : transaction.Ops[linkOp.TargetId];

            // The key is the target id, or "target_source" when that key is taken, and nothing is
            // added when both are taken. Tracing A linking to B: the first call stores "B", a
            // second A-to-B call stores "B_A", and a third adds nothing. Likewise C linking to B
            // after the first call would store "B_C".
            var linkKey = targetOp.Id;
            if (linkObjects.ContainsKey(linkKey))
            {
                linkKey = $"{targetOp.Id}_{sourceOp.Id}";
            }

            if (!linkObjects.ContainsKey(linkKey))
            {
                linkObjects.Add(linkKey, new SaveDataItem
                {
                    objectId = targetOp.Id,
                    objectType = targetOp.Table.TableRef,
                    masterObjectId = sourceOp.Id,
                    masterObjectType = ((MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief)sourceOp.Table).TableRef,
                    relationshipTag = linkOp.Relationship?.Tag,
                    saveItemRel2Name = linkOp.OpRel2Name,
                    opKind = linkOp.OpKind.ToString()
                });
            }
        }

        /// <summary>
        /// Only the first delete recorded for an id is kept, with the operation's ParentId stored
        /// as the master id.
        /// </summary>
        internal void InsertDelete(ObjectTransaction.ObjectOp objectOperation)
        {
            if (!DeletedObjects.ContainsKey(objectOperation.Id))
            {
                DeletedObjects.Add(objectOperation.Id, new SaveDataItem { objectId = objectOperation.Id, objectType = objectOperation.Table.TableRef, masterObjectId = objectOperation.ParentId });
            }
        }

        /// <summary>
        /// Returns the real ids from newObjectIds whose keys belong to action-created objects of
        /// the given type. It returns nothing if either dictionary was never created. For example,
        /// created objects t1 (Order) and t2 (Line) with newObjectIds t1 to 101 and t2 to 102 give
        /// "101" for "Order". The result is deferred, so it is evaluated only when enumerated.
        /// </summary>
        public IEnumerable<string> GetIdsForObjectByType(string objectType)
        {
            if (actionCreatedObjects == null || newObjectIds == null)
            {
                return Enumerable.Empty<string>();
            }
            IEnumerable<string> dataItemIds = actionCreatedObjects.Values.Where(a => a.objectType == objectType).Select(a => a.objectId);
            return newObjectIds.Where(x => dataItemIds.Contains(x.Key)).Select(n => n.Value);
        }

        public bool IsPromptRequired
        {
            get
            {
                return errors != null && errors.IsPromptRequired;
            }

            // Setting true dereferences errors and takes effect only while there are no response
            // errors. Setting false also tolerates a null errors object.
            set
            {
                if (value)
                {
                    if (!errors.HasResponseErrors())
                    {
                        status = statusPrompt;
                        errors.IsPromptRequired = true;
                    }
                }
                else
                {
                    // This read still sees the prompt flag set, so a pending prompt reads as
                    // "prompt" and is replaced with OK, while an "error" status is kept. The flag
                    // is cleared only afterwards.
                    status = (status == statusPrompt) ? statusOK : status;

                    if (errors != null)
                    {
                        errors.IsPromptRequired = false;
                    }
                }
            }
        }

        /// <summary>
        /// Assigns the source's members to this instance, so the errors, lists and dictionaries are
        /// shared with the source rather than duplicated. A null source leaves this instance
        /// unchanged. Reading source.status, source.linkObjects and
        /// source.parentActionExecutionInstanceId can store values on the source through their
        /// getters. The saved field is not among the members taken over.
        /// </summary>
        public void LoadFromObject(SaveAndActionResponse source)
        {
            if (source == null)
            {
                return;
            }

            this.status = source.status;
            this.errors = source.errors;
            this.objectValues = source.objectValues;
            this.promptParams = source.promptParams;

            this.DeletedObjects = source.DeletedObjects;
            this.linkObjects = source.linkObjects;
            this.popupValues = source.popupValues;

            this.newObjectIds = source.newObjectIds;
            this.newObjectValues = source.newObjectValues;
            this.newObjectPureValues = source.newObjectPureValues;
            this.newObjectRelationships = source.newObjectRelationships;
            this.newObjectTypes = source.newObjectTypes;

            this.PostActions = source.PostActions;
            this.insertedId = source.insertedId;
            this.mainId = source.mainId;
            this.actionCreatedObjects = source.actionCreatedObjects;
            this.actionProcessedGridRecords = source.actionProcessedGridRecords;
            this.actionReferredObjects = source.actionReferredObjects;
            this.additionalPromptParams = source.additionalPromptParams;
            this.parentActionExecutionInstanceId = source.parentActionExecutionInstanceId;
            this.recentlyItemsAdded = source.recentlyItemsAdded;
            // Because errors is now shared, this setter also updates the source's prompt flag.
            // When the source has no prompt, a copied "prompt" status becomes OK.
            this.IsPromptRequired = source.IsPromptRequired; // Will set status to prompt
        }

        /// <summary>
        /// Null prompts are ignored. A prompt is added when no existing one shares its ActionId,
        /// ActionObjectType and Label. A stored prompt sharing those three is still added when none
        /// of those matches also shares its FieldName. For example, given an existing stored prompt
        /// (A1, Order, "Qty", F1), a stored prompt (A1, Order, "Qty", F2) is added and one with F1
        /// is skipped. Either way the prompt flag is set only while there are no response errors.
        /// </summary>
        public void AddPromptRequiredData(PromptData promptData)
        {
            if (!promptData.IsNullPrompt())
            {
                if (!promptParams.Any(p => p.ActionId == promptData.ActionId && p.ActionObjectType == promptData.ActionObjectType && p.Label == promptData.Label))
                {
                    promptParams.Add(promptData);
                    if (!errors.HasResponseErrors())
                    {
                        IsPromptRequired = true;
                    }
                }
                else if (!promptData.IsNullPrompt() && promptData.IsStoredPrompt && !promptParams.Any(p => promptData.IsStoredPrompt  && p.ActionId == promptData.ActionId && p.ActionObjectType == promptData.ActionObjectType && p.Label == promptData.Label && p.FieldName == promptData.FieldName))
                {
                    promptParams.Add(promptData);
                    if (!errors.HasResponseErrors())
                    {
                        IsPromptRequired = true;
                    }
                }
            }
        }

        /// <summary>
        /// Stores "error" through the status setter and guarantees errors is non-null for AddError
        /// and AddWarning.
        /// </summary>
        private void InitErrors()
        {
            status = SaveAndActionResponse.statusError;

            if (errors == null)
            {
                errors = new SaveResponseErrors();
            }
        }

        /// <summary>
        /// The prompt flag is cleared after the message is recorded, so the IsPromptRequired setter
        /// decides the status with the error already in place.
        /// </summary>
        public void AddError(string message)
        {
            InitErrors();
            errors.AddError(message);
            IsPromptRequired = false;
        }

        /// <summary>
        /// InitErrors stores "error", and the getter returns that stored value unless response
        /// errors or a pending prompt override it. A warning alone therefore leaves status at
        /// "error", or at "prompt" when a prompt is pending and errors reports no response errors.
        /// </summary>
        public void AddWarning(string message)
        {
            InitErrors();
            errors.AddWarning(message);
        }

        public void AddRealId(string id, String realId)
        {
            // The Add below is not guarded, unlike the type and relationship maps, which are
            // written through the indexer.
            newObjectIds = newObjectIds ?? new SerializableDictionary<string, string>() { DictionaryName = "New object ids", KeyNotFoundExceptionMessage = "New object id was not found." };
            newObjectIds.Add(id, realId);
        }
    }
}
