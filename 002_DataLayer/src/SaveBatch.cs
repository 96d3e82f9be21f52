/*
 * Saves a client-supplied batch of object changes and runs form, grid and single quick actions
 * inside an ObjectTransaction, then builds the SaveAndActionResponse returned to the client.
 * SaveDataExecuteAction follows a fixed order: SanitizeData drops unknown fields,
 * PrepareTransaction registers one op per item, an optional form action is prepared, uploaded and
 * cached binaries are read into the values, SetData checks conflicts and writes fields in
 * dependency order, and then the transaction is executed and committed or only processed.
 * BuildResponse then walks every transaction op, using CheckDBCalculatedFields to merge calculated
 * and non-stored values, and reports ids, deletes, new objects and changed values. Errors collect
 * in response.errors, and GetErrorResponse and AddResponseError turn them into the response
 * status. The only shared state is the static logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using DataLayer.Cache;
using DataLayer.Exceptions;
using DataLayer.Extensions;
using DataLayer.Log;
using DataLayer.Utils;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS.ComponentConfigDefinition;
using SaaS.Exceptions;
using SaaS.Shared;
using ServiceManager.CentralConfig.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Exceptions;
using static DataLayer.QuerySyntax;
using DataLayer.Localization;

namespace DataLayer
{
	public static class SaveBatch
	{
	    /// <summary>
	    /// Shared by every method here: CheckDataConflict warns on vanished records,
	    /// CheckNonStoredFieldsInternal logs wrapped expression failures,
	    /// AddAllTransactionObjectsToResponse warns on unresolved references, and AddResponseError
	    /// logs failed batches.
	    /// </summary>
	    private static readonly LogAccess _logger = new LogAccess();

		/// <summary>
		/// Generates a fresh record id, stores it back into the command, registers an insert op
		/// under that id, and writes fields and links through ProcessedCommandData. The
		/// SaveResponseErrors returned by ProcessedCommandData are not inspected here, and nothing
		/// is executed or committed; the caller owns the transaction and gets back only the new id.
		/// </summary>
		public static string AddNewObject(ISessionContext context, ObjectTransaction transaction, ObjectCommandData commandData)
		{
            commandData.ObjectId = DataModel.GetNewRecordId();
		    transaction.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
			ProcessedCommandData(context, transaction, commandData);
			return commandData.ObjectId;
		}

        /// <summary>
        /// Executes the business object command directly.
        /// Temporary patch to allow simplified direct creation of new records using new form API format.
        /// </summary>
        /// <param name="commandData">The command data.</param>
        /// <returns></returns>
        public static SaveAndActionResponse CreateNewObject(ISessionContext sessionContext, ObjectCommandData commandData)
		{
			// Patch fields collection
			SanitizeCommand(commandData);

			// saved is never set to true on this path; the outcome shows only in status and
			// errors.
			SaveAndActionResponse response = new SaveAndActionResponse { saved = false };
			using (var transaction = new ObjectTransaction(sessionContext))
			{
				// Guarantees a non-null error collection so that every later step, and the final
				// status check after the using block, can work on the same instance through the
				// errors alias.
				if (response.errors == null)
					response.errors = new SaveResponseErrors();
				SaveResponseErrors errors = response.errors;
				try
				{
					// Unlike AddNewObject, the caller's ObjectId is used as is and no new id is
					// generated.
					var id = commandData.ObjectId;
					transaction.AddInsert(true, commandData.ObjectType, id);
                    // Collected from the command's field names before any value is written. After
                    // values and system fields are set, each of these fields that is not a
                    // related-field reference and still has no current value is set to null
                    // explicitly.
                    var fieldsForUpdate = transaction.GetReferencedFieldsForUpdate(id, commandData.Fields,
                        fv => fv.Name);
					var errorsNew = ProcessedCommandData(sessionContext, transaction, commandData);
					if (errorsNew.HasErrors())
						errors.AddErrors(errorsNew);
					// Runs after the command values are written and before the null-filling loop,
					// so any system field it assigns counts as having a current value and is not
					// then overwritten with null.
					transaction.AssignSystemFields(false, errors);
                    // The indexer requires the insert op registered above under the same id; it is
                    // read once and reused in the filter below.
                    ObjectTransaction.ObjectOp op = transaction.Ops[id];
                    foreach (var field in fieldsForUpdate.Where(f => !f.IsRelatedFieldReference() && !op.HasCurrentValue(f)))
					{
					    transaction.SetUpdateField(true, id, field, null, errors);
					}
					// Execute and Commit run even when the command data produced errors; only
					// building the response is skipped in that case.
					transaction.Execute(errors, new ExecuteAction(), response);
					transaction.Commit();
					if (!errors.HasErrors())
					{
						// An empty dictionary makes every op look as if the client holds no data
						// for it, so BuildResponse sends full object state from the transaction.
						BuildResponse(transaction, new Dictionary<string, SaveDataItem>(), response);
					}
				}
				catch (Exception e)
				{
					// Any failure inside the transaction becomes a plain error message; the using
					// block still disposes the transaction whether or not Commit was reached.
					errors.AddError(e.Message);
				}
			}
			// Turns the collected errors into the final status: "error" with errors kept, or "OK"
			// with errors cleared to null.
			if (response.errors.HasErrors())
				response.status = "error";
			else
			{
				response.errors = null;
				response.status = "OK";
			}
			return response;
		}

		#region Building the response

        /// <summary>
        /// Builds the response.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="data">The input save data. If null, input values will be populated from current database state of the objects.</param>
        /// <param name="response"></param>
        public static void BuildResponse(
            ObjectTransaction transaction,
            Dictionary<string, SaveDataItem> data,
            SaveAndActionResponse response,
            IDictionary<string, DataObject> quickActionClientData = null)
        {
            // Adapts the dictionary form to the lookup form. It returns null when data is null or
            // holds no item for the op id, which sends that op down the branch that builds the
            // object from transaction state. Otherwise it returns that item's values.
            Func<string, IDictionary<string, object>> getClientData = id =>
            {
                SaveDataItem item;
                if (data == null || !data.TryGetValue(id, out item))
                    return null;
                return item.values;
            };
            BuildResponse(transaction, getClientData, response, quickActionClientData);
        }

        /// <summary>
        /// Builds the response.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="getClientData">Function that gets object's current client data.</param>
        /// <param name="response"></param>
        public static void BuildResponse(ObjectTransaction transaction, Func<string, IDictionary<string, object>> getClientData, 
            SaveAndActionResponse response, IDictionary<string, DataObject> quickActionClientData = null)
		{
			// Iterates over a snapshot list, so ops added to the transaction while the response is
			// being built are not visited in this pass.
			foreach (ObjectTransaction.ObjectOp op in transaction.Ops.Values.ToList())
            {
				// Inserts report the mapping from the client's temporary id to the database
				// RealId. Deletes are recorded whether or not client data exists for the op.
				if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert)
                    response.AddRealId(op.Id, op.RealId);
                if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete)
                    response.InsertDelete(op);
                // Chooses between two branches. Without client data, inserts send the full new
                // object and updates send all values. With client data, only values missing from
                // or different to what the client already holds are sent.
                IDictionary<string, Object> clientData = getClientData(op.Id);
                if (clientData == null)
				{
					// A new object's parent is described either by a rel2 name or by a
					// relationship tag, and rel2 is checked first. In both cases ParentId must be
					// the key of an op in this transaction, because the Ops indexer is used.
					if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert)
					{
						// Build the new object.
					    string relationshipTag = null;
					    string rel2Name = null;
					    string parentTableRef = null;
                        if (op.OpRel2 != null)
                        {
                            parentTableRef = transaction.Ops[op.ParentId].Table.TableRef;
                            rel2Name = op.OpRel2Name;
                        }
                        else if (op.Relationship != null)
                        {
                            parentTableRef = transaction.Ops[op.ParentId].Table.TableRef;
                            relationshipTag = op.Relationship.Tag;
                        }
                        // The op's statement values are merged with calculated and non-stored
                        // field values before the client object is inserted.
                        IDictionary<string, object> valuesNew = CheckDBCalculatedFields(transaction,op,op.Statement.Values);
						response.InsertClientObject(op.Id, op.Table.TableRef, null, valuesNew, op.ParentId, parentTableRef, relationshipTag, rel2Name);
                        // The indexer relies on InsertClientObject having created the
                        // actionCreatedObjects entry for op.Id in the call just above.
                        SaveDataItem newObject = response.actionCreatedObjects[op.Id];
                        // Seeds currentData with only this object. Objects it refers to are added
                        // further down by AddAllTransactionObjectsToResponse.
                        newObject.currentData = new DataModel
                        {
                            ObjectRelationships = new SerializableDictionary<string, SerializableDictionary<string, string>>(),
                            Objects = new SerializableDictionary<string, DataObject>
                            {
                                {op.Id,new DataObject(op.Table){RecordId = op.Id, Values = new SerializableDictionary<string, object>(valuesNew) }}
                            }
                        };
                        response.actionCreatedObjects[op.Id].currentData.ObjectRelationships.Add(op.Id, new SerializableDictionary<string, string>(op.GetClassicRelatedIdsDictionary()));
                        // relMap is the same dictionary instance stored in the response, so keys
                        // added to it below show up directly in the response.
                        SerializableDictionary<string, string> relMap = response.actionCreatedObjects[op.Id].currentData.ObjectRelationships[op.Id];
                        // Keys prefixed "link:" carry a link field name after the prefix; for
                        // example "link:Owner" gives the field name "Owner", which must exist in
                        // the table's Fields.
                        foreach (string lk in op.GetRelatedKeys().Where(k => k.StartsWith("link:")))
                        {
                            string linkFieldName = lk.Substring("link:".Length);
                            IFieldMetaData linkField = op.Table.Fields[linkFieldName];
                            // Only links that target a database record are reconciled; other link
                            // target types are left as they are in relMap.
                            if (linkField.Link.TargetType == LinkFieldTargetType.Database)
                            {
                                // Takes the first relationship on this table whose foreign key is
                                // the link's target table and id field. The tagged key is built as
                                // "<LinkTableRef>.<Tag>", and plain and tagged keys can then refer
                                // to the same record.
                                IRelationshipMetaData linkDbToRecRel =
                                    op.Table.FindRelationshipsByForeignKey(
                                        transaction.SessionContext, linkField.Link.LinkTableRef, linkField.Link.LinkIdFieldRef).FirstOrDefault();
                                if (linkDbToRecRel != null)
                                {
                                    string taggedLk = linkField.Link.LinkTableRef + "." + linkDbToRecRel.Tag;
                                    // When the tagged key is absent it gets the same id as the
                                    // plain link key. When it is present, the two ops are
                                    // reconciled below instead.
                                    if (!relMap.ContainsKey(taggedLk))
                                    {
                                        // response's relMap does not contain related id of linking field as plain database link
                                        // but contains tagged link value. Insert plain link clone from this value
                                        // to make the refering fo the client unambiguous.
                                        // NOTE: relationship is established in original transaction object
                                        // while Ids we copy into response dictionary may refer to inserted objects, whose
                                        // Ids were mapped. So we need to look up object's RealId.
                                        // In particular, this happens during a Ticket linking Contact inclusively.
                                        relMap.Add(taggedLk, relMap[lk]);
                                    }
                                    else
                                    {
                                        // Both ids must be keys in transaction.Ops, because the
                                        // indexer is used.
                                        ObjectTransaction.ObjectOp relKeyOp = transaction.Ops[relMap[taggedLk]];
                                        ObjectTransaction.ObjectOp lkOp = transaction.Ops[relMap[lk]];
                                        // The ops count as the same object when their table refs
                                        // match ignoring case and their ids and op kinds are
                                        // equal. In that case the tagged op receives each field
                                        // value from the plain-link op that it lacks a current
                                        // value for.
                                        if (string.Equals(relKeyOp.Table.TableRef, lkOp.Table.TableRef, StringComparison.OrdinalIgnoreCase)
                                            && relKeyOp.Id == lkOp.Id
                                            && relKeyOp.OpKind == lkOp.OpKind)
                                        {
                                            // these tagged and plain link fields are about same objects and the same size, so
                                            // we can copy the field values from plain link
                                            foreach (KeyValuePair<string, ObjectTransaction.ObjectOp.FieldValue> cv in lkOp.Values.Where(v => !relKeyOp.HasCurrentValue(v.Key)))
                                            {
                                                relKeyOp.GetFieldValue(cv.Key).Current = cv.Value;
                                            }
                                        }
                                    }
                                }
                            } // TargetType == LinkFieldTargetType.Database
                        } // foreach (string lk in op.GetRelatedKeys().Where(k => k.StartsWith("link:")))

                        
                        // Adds every object reachable from this op's related ids to the new
                        // object's data model, so the client receives the full graph in one
                        // response.
                        AddAllTransactionObjectsToResponse(response.actionCreatedObjects[op.Id].currentData, transaction, op.GetAllRelatedIds().ToList(), op);
                        // The calculated values are recomputed and added to the client-object
                        // update entry, together with the values placed into the created-object
                        // record above.
                        SaveAndActionResponse.NewObjectValues newObjectValues = response.UpdateClientObject(op.Id, op.Table.TableRef, op.GetClassicRelatedIdsDictionary(), transaction, getClientData);
                        foreach (KeyValuePair<string, object> kv in CheckDBCalculatedFields(transaction, op, op.Statement.Values))
                            newObjectValues.AddNewValue(kv.Key, kv.Value, op);
                        // Link ops are reported for inserts, updates and refer ops alike.
                        foreach (var linkOp in op.LinkOps)
                        {
                            response.InsertObjectLink(transaction, op, linkOp);
                        }
					}
                    else if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
					{
                        // Handles update ops when the client holds no data for the object.
                        SaveAndActionResponse.NewObjectValues newObjectValues = response.UpdateClientObject(op.Id, op.Table.TableRef, op.GetClassicRelatedIdsDictionary(), transaction, getClientData);
                        IDictionary<string, object> valuesNew = CheckDBCalculatedFields(transaction, op, op.Statement.Values);
                        // Loads database values for every field about to be sent, so that
                        // TryGetDatabaseValue below can find the prior value.
                        op.EnsureDbValueForFields(valuesNew.Keys.ToList());
                        foreach (KeyValuePair<string, object> kv in valuesNew)
                        {
                            IFieldMetaData field;
                            // && binds tighter than ||, so the session context is passed when the
                            // field is found and localizable, or when the key is a validated
                            // field. All other values are added without a localization context.
                            ISessionContext localizationContext = op.Table.Fields.TryGetValue(kv.Key, out field) && field.IsLocalizable || 
                                op.Table.ValidatedFields.ContainsKey(kv.Key)
                                ? transaction.SessionContext 
                                : null;
                            newObjectValues.AddNewValue(kv.Key, kv.Value, op, localizationContext);
                            // When not saving, objectValues collects each field's prior value: the
                            // database value first and, if that is absent, the quick-action client
                            // value. A key that is already present is never overwritten.
                            if (!response.saved)
                            {
                                SerializableDictionary<string, object> dictionary;
                                if (!response.objectValues.TryGetValue(op.Id, out dictionary))
                                {
                                    dictionary = new SerializableDictionary<string, object>();
                                    response.objectValues.Add(op.Id, dictionary);
                                }

                                object op_value;
                                if (!dictionary.ContainsKey(kv.Key) && op.TryGetDatabaseValue(kv.Key, out op_value))
                                    dictionary.Add(kv.Key, op_value);

                                // The quick-action client value is used only when the database
                                // lookup left the key missing.
                                if (quickActionClientData != null && quickActionClientData.ContainsKey(op.Id) &&
                                    quickActionClientData[op.Id].Values.TryGetValue(kv.Key, out op_value) &&
                                    !dictionary.ContainsKey(kv.Key))
                                    dictionary.Add(kv.Key, op_value);
                            }
                        }
                        foreach (var linkOp in op.LinkOps)
                        {
                            response.InsertObjectLink(transaction, op, linkOp);
                        }
					}
                    else if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Refer)
					{
						foreach (var linkOp in op.LinkOps)
                        {
                            response.InsertObjectLink(transaction, op, linkOp);
                        }
                    }
                }
                else
                {
                    // With client data present, refer and delete ops produce no value updates;
                    // only the password removal at the end of the loop applies to them.
                    if (op.OpKind != ObjectTransaction.ObjectOp.Kind.Refer && op.OpKind != ObjectTransaction.ObjectOp.Kind.Delete)
                    {
                        // The client's data is stored as the object's baseline once; later passes
                        // for the same id do not replace it.
                        if (!response.objectValues.ContainsKey(op.Id))
                            response.objectValues.Add(op.Id, new SerializableDictionary<string, object>(clientData));
                        SaveAndActionResponse.NewObjectValues newObjectValues = null;
                        IDictionary<string, object> values1 = CheckDBCalculatedFields(transaction, op, op.Statement.Values);
                        foreach (KeyValuePair<string, object> p in values1)
                        {
                            object value;
                            // A value is sent only when the client lacks the key or holds a value
                            // that is not Equal. UpdateClientObject is called lazily on the first
                            // difference, so an op with no differences gets no update entry.
                            if (!clientData.TryGetValue(p.Key, out value) || !Equals(value, p.Value))
                            {
                                if (newObjectValues == null)
                                {
                                    newObjectValues = response.UpdateClientObject(op.Id, op.Table.TableRef, op.GetClassicRelatedIdsDictionary(), transaction, getClientData);
                                }

                                object valueToClient = p.Value;

                                // EncryptedText values are decrypted with the config service,
                                // keyed by the application id, before being sent. Null or empty
                                // values pass through unchanged.
                                if (op.Table.Fields.ContainsKey(p.Key) && op.Table.Fields[p.Key].DataType == DBDataType.EncryptedText)
                                {
                                    // Decrypt password
                                    string encryptedPassword = p.Value as string;

                                    if (!string.IsNullOrEmpty(encryptedPassword))
                                    {
                                        IConfigServiceAPI configService = ServiceFactory.GetService<IConfigServiceAPI>();

                                        valueToClient = configService.Decrypt(encryptedPassword, transaction.SessionContext.ApplicationID());
                                    }
                                }

                                newObjectValues.AddNewValue(p.Key, valueToClient, op, transaction.SessionContext);
                            }
                        }
                        foreach (var linkOp in op.LinkOps)
                        {
                            response.InsertObjectLink(transaction, op, linkOp);
                        }
                        // Blob and File values in the client baseline for this op are replaced
                        // with null.
                        RemoveBinaryFromResponse(op, response);
                    }
                }
                // Runs for every op, on every branch, so Password-typed fields never remain in
                // objectValues for any op.
                RemovePasswordsFromResponse(op, response);
            }
        }


        /// <summary>
		/// Saves and executes action
		/// </summary>
		/// <param name="shouldSave">If true, then data will be saved. If false them it won't be.</param>
		/// <param name="data">Data to save.</param>
		/// <param name="actionParams">Action parameters.</param>
        /// <param name="executeAction"></param>
		/// <param name="attachmentsConfiguration"></param>
        /// <param name="promptParams">New prompt response, if any, overrides prompt responses from form params.</param>
        /// <param name="changeLogStates"></param>
		/// <returns></returns>
        public static SaveAndActionResponse SaveDataExecuteAction(ISessionContext sessionContext, bool shouldSave, Dictionary<string, SaveDataItem> data, ActionParams actionParams, IExecuteAction executeAction, AttachmentsConfiguration attachmentsConfiguration, List<PromptData> promptParams, Dictionary<string, ChangeLogState> changeLogStates = null)
        {
            // With no action params both are null: no action runs, and only the data is saved or
            // processed.
            FormActionParams formParams = actionParams != null ? actionParams.FormParams : null;
            GridActionParams gridParams = actionParams != null ? actionParams.GridParams : null;
            string actualTableRef = null;
            bool hasAction = false;
            List<PromptField> actionPromptFields = null;
            SortedList<string, string[]> formsByObject = null;
            // Form params are checked before grid params. A form without an actionId contributes
            // only its form names. Grid params always set prompt fields and the concrete type, but
            // hasAction stays false because grid actions run in the per-record block further down.
            if (formParams != null)
            {
                if (formParams.formNames.Count > 0)
                {
                    // Maps the form's object id to its form names; PrepareTransaction passes them
                    // to AddUpdate and AddInsert for that item.
                    formsByObject = new SortedList<string, string[]>();
                    formsByObject[formParams.objectId] = formParams.formNames.ToArray();
                }

                if (!String.IsNullOrEmpty(formParams.actionId))
                {
                    actionPromptFields = formParams.promptFields;
                    actualTableRef = formParams.actualObjectType;
                    hasAction = true;
                }
            }
            else if (gridParams != null)
            {
                actionPromptFields = gridParams.promptFields;
                actualTableRef = gridParams.actualObjectType;
            }

            // The caller's prompt responses come first and the action's prompt fields are
            // appended. When the caller passes a list, that same list is extended.
            if (promptParams == null)
                promptParams = new List<PromptData>();

            if (actionPromptFields != null)
                promptParams.AddRange(actionPromptFields.Select(PromptData.FromPromptField));

            // saved mirrors shouldSave from the start; it is not reset on failure.
            SaveAndActionResponse response = new SaveAndActionResponse { saved = shouldSave };
            ConnectionParams connParams = ODB.GetConnectionParams(sessionContext);
            // The connection params carry the application id as tenant id, and the transaction is
            // created with the concrete table ref taken from the action params.
            connParams.TenantId = sessionContext.ApplicationID();
            using (ObjectTransaction transaction = new ObjectTransaction(sessionContext, null, connParams, actualTableRef))
			{
                SystemActionDef actualAction = null;
                SaveResponseErrors errors = response.errors;
                transaction.Response = response;
                transaction.AttachmentsConfiguration = attachmentsConfiguration;
                
                try
                {
                    // SanitizeData must run before PrepareTransaction, because ops are registered
                    // from item.values.Keys and unknown keys would otherwise reach the
                    // transaction.
                    if (data != null && data.Count > 0)
                    {
                        SanitizeData(data, sessionContext);
                        PrepareTransaction(transaction, data, formsByObject);

                        // Detail-type inserts are handed to request handlers before any values are
                        // set. Each branch runs only when the item's master object is also in this
                        // batch.
                        foreach (SaveDataItem item in data.Values.Where(i => i.op == "insert" && i.objectType.StartsWith("IncidentDetail#")))
                        {
                            if (item.objectType == "IncidentDetail#SoftwareInstallation")
                            {
                                SaveDataItem masterIncident = data.ContainsKey(item.masterObjectId) ? data[item.masterObjectId] : null;

                                if (masterIncident != null)
                                {
                                    SaveDataItem currentIncidentDetail = item;
                                    // Defaults the category key before the lookups when the client
                                    // did not send it. The handler is called only when both
                                    // lookups return non-null.
                                    if (!item.values.ContainsKey("CILink_Category"))
                                        item.values.Add("CILink_Category", "CI#Computer");
                                    CI selectedCI = CI.getCI(item.values);
                                    BradalinDefDSMSoftware selectedSoftware = BradalinDefDSMSoftware.GetSoftware(sessionContext, item.values);
                                    if (selectedCI != null && selectedSoftware != null) {
                                        SoftwareInstallationReqHandler.DSMRequest
                                            (sessionContext, transaction, masterIncident, currentIncidentDetail, "Install Software", selectedCI, selectedSoftware);
                                    }
                                }
                            }
                            else if (item.objectType == "IncidentDetail#ComputerProvisioning")
                            {
                                SaveDataItem masterIncident = data.ContainsKey(item.masterObjectId) ? data[item.masterObjectId] : null;
                                SaveDataItem currentIncidentDetail=item;
                                if (masterIncident != null)
                                {
                                    // Takes the first "link" item in the batch whose master type
                                    // is "Incident#" and whose type starts with "CI#" (ordinal).
                                    // Its type and id fill CILink_Category and CILink_RecID only
                                    // where those keys are not already set.
                                    foreach (var detailnCI in data)
                                    {
                                        if (detailnCI.Value.masterObjectType != null && detailnCI.Value.masterObjectType.Equals("Incident#")
                                            && detailnCI.Value.objectType != null && detailnCI.Value.objectType.StartsWith("CI#", System.StringComparison.Ordinal)
                                            && detailnCI.Value.objectId != null && detailnCI.Value.op != null && detailnCI.Value.op.Equals("link"))
                                        {
                                            if (!item.values.ContainsKey("CILink_Category"))
                                                item.values.Add("CILink_Category", detailnCI.Value.objectType);

                                            if (!item.values.ContainsKey("CILink_RecID"))
                                            {
                                                item.values.Add("CILink_RecID", detailnCI.Value.objectId);
                                            }
                                            break;
                                        }
                                    }
                                    CI ci = CI.getCI(item.values);
                                    BradalinDsmHardwareProfile hp = BradalinDsmHardwareProfile.getBradalinDsmHardwareProfile(item.values);
                                    BradalinDsmSoftwareProfile swp = BradalinDsmSoftwareProfile.getBradalinDsmSoftwareProfile(sessionContext,item.values);
                                    // The handler is called whenever the software profile
                                    // resolves; the other two lookups may be null.
                                    if (swp != null)
                                    {
                                        SimpleSoftwareProvisioningReqHandler.DSMRequest
                                            (sessionContext, transaction, masterIncident, currentIncidentDetail, "Provision Computer", ci, swp, hp);
                                    }
                                }
                            }
                        }

                        if (shouldSave)
                        {
                            // Refreshes change-log states before any value is written, and only
                            // when saving.
                            ChangeLogger.UpdateChangeLogStatesWithCurrentDefinitions(transaction, changeLogStates, data);
                        }
                    }

                    if (promptParams != null)
                    {
                        // The transaction receives the combined prompt list, and the response
                        // echoes it back to the client.
                        transaction.PromptParams = promptParams;
                        response.promptParams.AddRange(transaction.PromptParams);
                    }

                    ObjectTransaction.ObjectOp actionMainOp = null;
                    if (hasAction)
                    {
                        // In preview mode with client data, the client's unsaved values and
                        // relationships are loaded into the transaction so that action expressions
                        // evaluate against what the user sees.
                        if (!shouldSave && formParams.clientData != null)
                        {
                            foreach (KeyValuePair<string, DataObject> kvp in formParams.clientData.Objects)
                            {
                                DataObject clientObject = kvp.Value;
                                if (clientObject != null)
                                {
                                    transaction.SetExpressionReferredValues(clientObject.TableRef,
                                        kvp.Key,
                                        clientObject.Values,
                                        clientObject.PureValues
                                    );
                                }
                            }
                            foreach (KeyValuePair<string, SerializableDictionary<string, string>> kvp in formParams.clientData.ObjectRelationships)
                            {
                                transaction.SetReferredRelationships(kvp.Key, kvp.Value);
                            }
                        }
                        
                        // Prepare Action
                        actualAction = executeAction.Prepare(transaction, formParams.objectId,
                            formParams.actionId, formParams);

                        // The concrete type is resolved from the object id and the action's table,
                        // and the main op is registered under that type with the form's names.
                        string actualObjectType = transaction.GetConcreteObjectType(formParams.objectId, actualAction.ActionDef.TableRef);
                        actionMainOp = transaction.AddObjectOp(actualObjectType,
                        formParams.objectId, formParams.formNames.ToArray());
                        // Ensure (inheritance-wise) correct object type of currently edited object.
                        if (shouldSave)
                        {
                            // this method triggers possible changes thus must be called before transaction.Execute
                            ChangeLogger.UpdateChangeLogStatesWithCurrentDefinitions(transaction, changeLogStates, formParams.objectId);
                        }
                    } 
                    // Binaries are resolved before SetData so binary fields hold bytes when
                    // written. With no data, the current database values are fetched instead so
                    // the action can still read them.
                    if (data != null && data.Count > 0)
                    {
                        GetUploadedImagesAndCachedAttachments(data, sessionContext);
                        SetData(transaction, data, errors, sessionContext);
                    }
                    else
                    {
                        transaction.FetchDBValues();
                    }

                    // Returns after SetData errors, including data conflicts, before any action
                    // runs.
                    if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                    if (hasAction)
                    {
                        try
                        {
                            // A PromptException from the action does not fail the request. Its
                            // prompt data goes into the response and is traced on the main op.
                            transaction.ExecuteQuickAction(false, actionMainOp.Id, actualAction, response, response.PostActions, null, executeAction);
                        } 
                        catch (PromptException ex)
                        {
                            response.AddPromptRequiredData(ex.PromptData);
                            transaction.TracePromptData(actionMainOp, ex.PromptData.FieldName);
                        }

                        // While prompts are pending, the form's user params are copied into
                        // additionalPromptParams so they come back with the next request.
                        // Otherwise that collection is cleared to null.
                        if (response.promptParams != null && response.promptParams.Count > 0)
                        {
                            if (response.additionalPromptParams != null && formParams.userParams != null)
                            {
                                foreach (KeyValuePair<string, object> formParam in formParams.userParams)
                                {
                                    response.additionalPromptParams.Add(formParam.Key, formParam.Value);
                                }
                            }
                        }
                        else
                        {
                            response.additionalPromptParams = null;
                        }
                    }

                    if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                    try
                    {
                        if (shouldSave)
                        {
                            // These stay empty when data is null, because the routine that fills
                            // them is then skipped.
                            var attachmentsDetached = new Dictionary<string, AttachmentEntity>();
                            var copiedAttachments = new Dictionary<string, string>();

                            // Check attachment object for specific operations.
                            if (data != null)
                                PostSaveAttachmentsRoutine(transaction, data.Values, attachmentsConfiguration, response,
                                    out attachmentsDetached, out copiedAttachments);
                            transaction.Execute(errors, executeAction, response);
                            if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                            if (data != null)
                            {
                                // After a successful Execute, the bodies of detached attachments
                                // with existing record ids are deleted. Detach items that carry
                                // new, unsaved ids are skipped.
                                var objectsDetached = (from v in data.Values
                                                 where v.op == "detach"
                                                 select v).ToList();

                                // Check attachment object for specific operations.
                                foreach (var detachedAttachment in objectsDetached)
                                {
                                    if (DataModel.IsNewRecordId(detachedAttachment.objectId) == false && attachmentsDetached[detachedAttachment.objectId] != null)
                                    {
                                        DeleteAttachment(attachmentsDetached[detachedAttachment.objectId], attachmentsConfiguration, transaction.GetConnection());
                                    }
                                }
                            }
                            // Each cloned attachment copies the body of its source DataRecId onto
                            // the inserted attachment's real id. ParentLink_Category from the new
                            // object serves as the relationship tag.
                            foreach (string newObjectId in copiedAttachments.Keys)
                            {
                                string realObjectId = transaction.GetObjectOpRealId(newObjectId);
                                string relationshipTag = transaction.GetCurrentValue(newObjectId, "ParentLink_Category", null) as string;
                                AttachmentsController.CloneAttachmentBody(
                                    copiedAttachments[newObjectId],
                                    realObjectId,
                                    relationshipTag,
                                    attachmentsConfiguration,
                                    transaction.GetConnection()
                                );
                            }
                            

                            // The change log is written before Commit, using the same transaction.
                            CommonChangeLogger.Instance.LogChangeLogIfNeeded(sessionContext, transaction, changeLogStates, data);
                            
                            transaction.Commit();
                        }
                        else
                        {
                            // In preview mode nothing is executed: system fields are assigned and
                            // changes are processed, with an error check after each step. Commit
                            // is still called.
                            transaction.AssignSystemFields(false, errors);
                            if (errors.HasErrors()) return GetErrorResponse(response, transaction);
                            transaction.ProcessChanges(errors);
                            if (errors.HasErrors()) return GetErrorResponse(response, transaction);
                            transaction.Commit();
                        }
                    }
                    catch (PromptException ex)
                    {
                        // A prompt raised during save is recorded only when its ActionObjectId
                        // names an op in this transaction; otherwise the exception is swallowed.
                        if (ex.PromptData.ActionObjectId != null && transaction.Ops.TryGetValue(ex.PromptData.ActionObjectId, out var promptOp) && promptOp != null)
                        {
                            response.AddPromptRequiredData(ex.PromptData);
                            transaction.TracePromptData(promptOp, ex.PromptData.FieldName);
                        }
                    }

                    if (hasAction)
                    {
                        // A null RealId means the main op has no database record, for example in
                        // preview. Fields from its default-value rules, merged with override rules
                        // when present, are then ensured as referred objects for an insert.
                        var needPatchRealId = actionMainOp.RealId == null;
                        if (needPatchRealId)
                        {
                            var refFields = actionMainOp.OverrideRules != null 
                                ? MetadataUtils.MergeDefaultRules(actionMainOp.Rules.DefaultValues, actionMainOp.OverrideRules.DefaultValues)
                                : actionMainOp.Rules.DefaultValues;
                            var realRefFields = refFields.Where(fr => true).Select(fr => fr.FieldName).ToList();
                            transaction.EnsureReferredObjectsForInsert(actionMainOp.Id, realRefFields);
                        }

                        // Finalize Action - executes post-execute and reporting actions, responding with report if there is one.
                        executeAction.Finalize(transaction, false, actionMainOp.Id, actualAction, errors, response.PostActions);

                        executeAction.PostAction(actualAction, errors, response.PostActions, sessionContext);

                        // Indexes Ops by the form object id, which the main op was registered
                        // under above.
                        CommonChangeLogger.Instance.LogChangeLogIfNeeded(sessionContext, transaction.GetConnection(), changeLogStates, formParams.objectId, transaction.Ops[formParams.objectId]);
                    }

                    if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                    #region Execute Action for each listed grid record
                    // Each grid record is processed and committed in its own transaction, one
                    // after another. A failing record stops the loop and returns, while records
                    // committed before it stay committed.
                    if (gridParams != null)
                    {
                        // Prepare Action
                        actualAction = executeAction.Prepare(transaction, null, gridParams.actionId, gridParams);
                        response.actionProcessedGridRecords = new List<string>();

                        // One related-object context with a null field resolver is shared by every
                        // record's quick action.
                        SystemActionDef.RelatedObjectContext context = new SystemActionDef.RelatedObjectContext(null, NullFieldResolver.Instance);
                        foreach (TypedGroupObjectReference objectReference in gridParams.recordIds)
                        {
                            string objectId = objectReference.RecordId;
                            string realObjectType = objectReference.ObjectType;

                            using (ObjectTransaction gridTransaction = new ObjectTransaction(sessionContext))
                            {
                                try
                                {
                                    gridTransaction.GetConnection();

                                    // A re-prompt parameter takes the value stored for this record
                                    // id. Because Value is overwritten in place, a record with no
                                    // stored entry keeps the value left by the previous record.
                                    foreach (var param in promptParams)
                                    {
                                        if (param.RePrompt && param.RePromptData.ContainsKey(objectId))
                                            param.Value = param.RePromptData[objectId];
                                    }

                                    gridTransaction.PromptParams = promptParams;
                                    gridTransaction.Response = response;
                                    // The shared grid params are retargeted to this record's
                                    // concrete type before Prepare.
                                    gridParams.actualObjectType = realObjectType;

                                    if (attachmentsConfiguration != null)
                                    {
                                        gridTransaction.AttachmentsConfiguration = attachmentsConfiguration;
                                    }
                                    // Prepare Action
                                    var gridAction = executeAction.Prepare(gridTransaction, objectId, gridParams.actionId, gridParams);
                                    ObjectTransaction.ObjectOp op = gridTransaction.Ops[objectId];
                                    // Change-log states are refreshed against the outer
                                    // transaction, while the record's own work runs in
                                    // gridTransaction.
                                    ChangeLogger.UpdateChangeLogStatesWithCurrentDefinitions(transaction, changeLogStates, objectReference.RecordId);

                                    // Database values are fetched after Prepare, so the op that
                                    // Prepare registered for the record exists.
                                    gridTransaction.FetchDBValues(); 
                                    
                                    try
                                    {
                                        gridTransaction.ExecuteQuickAction(true, objectId, gridAction, response, response.PostActions, context, executeAction);
                                    }
                                    catch (PromptException ex)
                                    {
                                        response.AddPromptRequiredData(ex.PromptData);
                                        gridTransaction.TracePromptData(op, ex.PromptData.FieldName);
                                    }

                                    if (response.promptParams != null && response.promptParams.Count > 0)
                                    {
                                        // User params are merged: keys not yet present are added,
                                        // and keys whose stored value differs by reference are
                                        // overwritten.
                                        if (response.additionalPromptParams != null && gridParams.userParams != null)
                                        {
                                            foreach (var formParam in gridParams.userParams)
                                            {
                                                if (response.additionalPromptParams != null && !response.additionalPromptParams.ContainsKey(formParam.Key))
                                                {
                                                    response.additionalPromptParams.Add(formParam.Key, formParam.Value);
                                                }
                                                else if (response.additionalPromptParams != null && response.additionalPromptParams.ContainsKey(formParam.Key) && response.additionalPromptParams[formParam.Key] != formParam.Value)
                                                {
                                                    response.additionalPromptParams[formParam.Key] = formParam.Value;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        response.additionalPromptParams = null;
                                    }

                                    if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                                    try
                                    {
                                        // Container checks run only for update ops and only when
                                        // saving.
                                        if (shouldSave && op.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
                                            gridTransaction.CheckContainers(new[] { op });

                                        gridTransaction.Execute(errors, executeAction, response);
                                    }
                                    catch (PromptException ex)
                                    {
                                        response.AddPromptRequiredData(ex.PromptData);
                                        gridTransaction.TracePromptData(op, ex.PromptData.FieldName);
                                    }

                                    // Errors from the record's execution end the whole request;
                                    // the error response is built from the outer transaction.
                                    if (errors.HasErrors()) return GetErrorResponse(response, transaction);

                                    try
                                    {
                                        // The record counts as processed only when Commit returns
                                        // normally. A prompt raised here is recorded, and the
                                        // record is not added to the list.
                                        gridTransaction.Commit();
                                        CommonChangeLogger.Instance.LogChangeLogIfNeeded(sessionContext, transaction.GetConnection(), changeLogStates, objectReference.RecordId, op);

                                        // Grid quick action executed successfully for given record.
                                        response.actionProcessedGridRecords.Add(objectReference.RecordId);
                                    }
                                    catch (PromptException ex)
                                    {
                                        response.AddPromptRequiredData(ex.PromptData);
                                        gridTransaction.TracePromptData(op, ex.PromptData.FieldName);
                                    }

                                    if (response.errors.HasErrors()) return GetErrorResponse(response, transaction);

                                    {
                                        // Every action except a run-for-child action is finalized
                                        // as an insert action. The record's response is then built
                                        // from gridTransaction, using the full batch data as
                                        // client data.
                                        var isInsertAction = gridAction != null && !(gridAction.ActionDef is IRunForChildActionMetaData);
                                        executeAction.Finalize(gridTransaction, isInsertAction, objectId, gridAction, errors, response.PostActions);
                                        BuildResponse(gridTransaction, data, response);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while processing a record ends the request
                                    // with an error response.
                                    AddResponseError(sessionContext, data, response, ex);
                                    gridTransaction.LogRuleTrace(null,null,errors.GetMessageText());
                                    return GetErrorResponse(response, transaction);
                                }
                            } // using (ObjectTransaction gridTransaction)
                        } // for each record
						
                        // Get the grid quick action DSM requests parameters with empty objectId recordId for preview purpose
						executeAction.Finalize(transaction, true, null, actualAction, errors, response.PostActions);
                        // Runs once after all records, after the preview Finalize on the outer
                        // transaction.
                        executeAction.PostAction(actualAction, errors, response.PostActions, sessionContext);

                    } // if (gridParams != null)
                    #endregion 

                    // Build data for response that is always processed
                    BuildResponse(transaction, data, response, hasAction ? formParams.clientData == null ? null : formParams.clientData.Objects : null);
                } catch (Exception ex)
                {
                    // Catches failures anywhere in the flow. AddResponseError turns a
                    // PromptException into a prompt-required flag instead of an error message.
                    AddResponseError(sessionContext, data, response, ex);
                    transaction.LogRuleTrace(null, null, errors.GetMessageText());
                }
                finally
                {
                    // Logs why the transaction was suspended: the visible prompt field names, or
                    // the data-conflict messages. It runs on both success and failure.
                    if (response.IsPromptRequired)
                    {
                        transaction.LogRuleTrace(null, "Transaction suspended for user prompts: " + string.Join(", ", response.promptParams.Where(p => !p.Hidden).Select(p => p.FieldName)));
                    }
                    else if (response.errors.HasDataConflictError())
                    {
                        transaction.LogRuleTrace(null, "Transaction suspended for data conflict error(s): " + response.errors.GetMessageText());
                    }
                }

                if (response.errors.HasErrors()) return GetErrorResponse(response, transaction);

            } // using (ObjectTransaction)

            // Success clears errors to null, so clients read a missing errors object as success.
            response.errors = null;
			response.status = "OK";
			return response;
		}

		/// <summary>
		/// Pre-execution pass over "Attachment#" items; the transaction, response and items must
		/// all be non-null. Both out dictionaries are always newly created. Delete items are
		/// skipped in the first step. A detach loads the attachment entity by id. An insert with a
		/// non-blank DataRecId has that field cleared and, when a URL key is present and blank, is
		/// recorded as a clone of that DataRecId. Example: insert "n1" with DataRecId "A" and URL
		/// "" gives clonedAttachments["n1"] = "A".
		/// </summary>
		internal static void PostSaveAttachmentsRoutine(ObjectTransaction transaction, IEnumerable<SaveDataItem> saveItems, AttachmentsConfiguration attachmentsConfiguration, SaveAndActionResponse response, out Dictionary<string, AttachmentEntity> detachedAttachments, out Dictionary<string, string> clonedAttachments)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction", "Transaction object is required.");
			}
			if (response == null)
			{
				throw new ArgumentNullException("response", "Response object is required.");
			}
			if (saveItems == null)
			{
				throw new ArgumentNullException("valueCollection", "Data items collection is required.");
			}


			detachedAttachments = new Dictionary<string, AttachmentEntity>();
			clonedAttachments = new Dictionary<string, string>();
			// Object types are matched exactly against "Attachment#", and op names are compared
			// ignoring case.
			foreach (SaveDataItem attachmentSaveItem in from v in saveItems
														where v.objectType == "Attachment#"
													  select v)
			{
				if (!"delete".Equals(attachmentSaveItem.op, StringComparison.OrdinalIgnoreCase))
				{
					if ("detach".Equals(attachmentSaveItem.op, StringComparison.OrdinalIgnoreCase))
					{
						detachedAttachments[attachmentSaveItem.objectId] = AttachmentsController.GetAttachmentById(transaction.GetConnection(), attachmentSaveItem.objectId);
					}
					else if ("insert".Equals(attachmentSaveItem.op, StringComparison.OrdinalIgnoreCase) && attachmentSaveItem.values.ContainsKey("DataRecId") && !string.IsNullOrWhiteSpace((string)attachmentSaveItem.values["DataRecId"]))
					{
						
                        // A clone is recorded only when the URL key exists and is blank; an item
                        // without a URL key is not cloned, but its DataRecId is still cleared.
                        if (attachmentSaveItem.values.TryGetValue("URL", out var url) && string.IsNullOrWhiteSpace((string)url))
						{
							clonedAttachments[attachmentSaveItem.objectId] = (string)attachmentSaveItem.values["DataRecId"];
						}
						transaction.SetUpdateField(true, attachmentSaveItem.objectId, "DataRecId", null, response.errors);
					}
				}
				// Inserted attachment names must not be rooted paths; one such name throws and
				// aborts the whole routine.
				if ("insert".Equals(attachmentSaveItem.op, StringComparison.OrdinalIgnoreCase) && attachmentSaveItem.values.TryGetValue("ATTACHNAME", out var attachname))
				{
					if (Path.IsPathRooted(attachname?.ToString()))
						throw new Exception("File path is not allowed in Attachname");
				}
			}
		}

        /// <summary>
        /// Runs a single action in a fresh connection: Prepare, then ExecuteQuickAction, then
        /// Execute. Commit and response building happen only when no errors were collected. A null
        /// related context is replaced with one that uses the null field resolver. Exceptions are
        /// not caught, and status is left as the response was constructed.
        /// </summary>
        public static SaveAndActionResponse ExecuteQuickActionWithRelatedContext(ISessionContext sessionContext,
            SystemActionDef actionDefInstance,
            string busObRecId,
            SystemActionDef.RelatedObjectContext relatedObjectContext)
		{
		    if (relatedObjectContext == null)
                relatedObjectContext = new SystemActionDef.RelatedObjectContext(null, NullFieldResolver.Instance);
		    using (var con = new Connection(sessionContext))
		    {
                var transaction = new ObjectTransaction(sessionContext, con);
		        SaveAndActionResponse response = new SaveAndActionResponse();
                actionDefInstance.Prepare(transaction, busObRecId, new FormActionParams());
		        transaction.ExecuteQuickAction(true, busObRecId, actionDefInstance, response, response.PostActions, relatedObjectContext);
                SaveResponseErrors errors = new SaveResponseErrors();
                transaction.Execute(errors, new ExecuteAction(), response);
                response.errors = errors;
		        if (!response.errors.HasErrors())
		        {
                    transaction.Commit();
                    BuildResponse(transaction, (Dictionary<string, SaveDataItem>)null, response);
                }
		        return response;
		    }
		}

        /// <summary>
        /// Opens its own connection and transaction and lets the overload below prepare and run the
        /// action. Execute and Commit follow only when the overload left status at "OK", and Commit
        /// only when Execute added no errors.
        /// </summary>
        public static SaveAndActionResponse ExecuteSingleQuickAction(ISessionContext sessionContext, IExecuteAction executeAction, SystemActionDef action, string objectId)
        {
            SaveAndActionResponse response;
            using (Connection conn = new Connection(ODB.GetConnectionParams(sessionContext), Connection.State.Open))
            {
                using (ObjectTransaction transaction = new ObjectTransaction(sessionContext, conn))
                {
                    response = ExecuteSingleQuickAction(transaction, executeAction, action, objectId);
                    if (response.status == "OK")
                    {
                        transaction.Execute(response.errors, executeAction, response);

                        if (!response.errors.HasErrors())
                        {
                            transaction.Commit();
                        }
                    }
                }
            }

            return response;
        }
        /// <summary>
        /// Runs the action without executing or committing; the caller decides that afterwards.
        /// saved is set to true from the start.
        /// </summary>
        public static SaveAndActionResponse ExecuteSingleQuickAction(ObjectTransaction transaction, IExecuteAction executeAction, SystemActionDef action, string objectId)
        {
            SaveAndActionResponse response = new SaveAndActionResponse()
            {
                saved = true
            };

            #region Perform Prepare-Execute

            // An empty objectId gives an empty record list; otherwise the list holds a single
            // reference typed as the action's table.
            GridActionParams gridParams = new GridActionParams()
            {
                actualObjectType = action.ActionDef.TableRef,
                recordIds = !String.IsNullOrEmpty(objectId) ?
                                      new List<TypedGroupObjectReference>{
                                        new TypedGroupObjectReference()
                                        {
                                            ObjectType = action.ActionDef.TableRef,
                                            RecordId = objectId
                                        }
                                    } :
                                      new List<TypedGroupObjectReference>()
            };

            // Called only for its side effect of opening the transaction's connection; the result
            // is not kept.
            transaction.GetConnection();

            transaction.Response = response;

            action.SetActionParams(gridParams);

            // The object op is registered and database values are fetched only when an object id
            // is given, so actions without a record run against an empty transaction.
            if (!String.IsNullOrEmpty(objectId))
            {
                transaction.AddObjectOp(action.ActionDef.TableRef, objectId, string.Empty);
                transaction.FetchDBValues();
            }

            try
            {
                transaction.ExecuteQuickAction(true, objectId, action, response, response.PostActions, null);
            }
            catch (PromptException ex)
            {
                // A prompt is recorded in the response and traced on the object op only when there
                // is one. Any other exception sets status to "error" and adds its message.
                response.AddPromptRequiredData(ex.PromptData);
                if (!String.IsNullOrEmpty(objectId))
                    transaction.TracePromptData(transaction.Ops[objectId], ex.PromptData.FieldName);
            }
            catch (Exception ex)
            {
                response.status = "error";
                response.errors.AddError(ex.Message);
            }

            #endregion

            return response;
        }

		#endregion Building the response

		#region DeleteMultipleObjects
        /// <summary>
        /// Delete multiple objects in a transaction. All items are added to transaction and deleted at once.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="sessionContext"></param>
        /// <param name="executeAction"></param>
        /// <param name="changeLogStates"></param>
        /// <returns></returns>
		public static SaveAndActionResponse DeleteMultipleObjects(List<SaveDataItem> items, ISessionContext sessionContext, IExecuteAction executeAction, Dictionary<string, ChangeLogState> changeLogStates = null, AttachmentsConfiguration attachmentsConfiguration = null)
		{
			// Deletes all items in one transaction: old XML is captured for change logging, delete
			// ops are added, and the batch is executed together. The change log and Commit run
			// only when Execute reported no errors; saved becomes true only on success.
			SaveAndActionResponse response = new SaveAndActionResponse();
			response.saved = false;
			using (ObjectTransaction transaction = new ObjectTransaction(sessionContext))
			{
				if (response.errors == null)
					response.errors = new SaveResponseErrors();
				SaveResponseErrors errors = response.errors;
				foreach (var item in items)
				{
					ChangeLogState state;
					// The old record XML must be read before the delete op is added and executed,
					// because the record no longer exists afterwards.
					if (changeLogStates != null && changeLogStates.TryGetValue(item.objectId, out state) && state.Bo != null && state.ToLog)
					{
						state.OldXml = new DataAccess().Get(transaction.GetConnection(), state.Bo, item.objectId);
					}
					AddDeleteOperation(item, transaction, sessionContext);
				}

				transaction.AttachmentsConfiguration = attachmentsConfiguration;

                transaction.Execute(errors, executeAction, response);
				if (!errors.HasErrors())
					CommonChangeLogger.Instance.LogChangeLog(sessionContext, transaction.GetConnection(), changeLogStates);

				Dictionary<string, AttachmentEntity> detachedAttachments = new Dictionary<string, AttachmentEntity>();
				Dictionary<string, string> clonedAttachments = new Dictionary<string, string>();

				// Runs after Execute. Delete items are skipped by the routine, so it acts only on
				// detach or insert attachment items in the list.
				PostSaveAttachmentsRoutine(transaction, items, attachmentsConfiguration, response, out detachedAttachments, out clonedAttachments);

				if (!errors.HasErrors())
				{
					transaction.Commit();
					BuildResponse(transaction, new Dictionary<string, SaveDataItem>(), response);
				}
			}
			if (response.errors.HasErrors())
				response.status = "error";
			else
			{
				response.saved = true;
				response.errors = null;
				response.status = "OK";
			}
			return response;
		}
		#endregion DeleteMultipleObjects

		#region GetMultipleObjectsForDeleteUpdate
		/// <summary>
		/// Works like DeleteMultipleObjects, but on the caller's transaction and without
		/// committing. Delete results, ops, attachment delete queries, parent data and problematic
		/// records are returned through the ref collections filled by ExecuteDataArchival. items
		/// must not be empty, because items[0].objectType is used as the type of the whole batch.
		/// </summary>
		public static SaveAndActionResponse GetMultipleObjectsForDeleteUpdate(List<SaveDataItem> items, 
            ISessionContext sessionContext, IExecuteAction executeAction,
            ref ObjectTransaction transaction,
		    ref ConcurrentBag<Delete> deleteObjectResult,
		    ref ConcurrentBag<ObjectTransaction.ObjectOp> operationList,
		    ref ConcurrentBag<Delete> deleteAttachmentQueryList,
		    ref ConcurrentBag<Dictionary<string, object>> parentBODataCollection,
		    ref ConcurrentDictionary<string, string> problematicRecords,
            Dictionary<string, ChangeLogState> changeLogStates = null)
		{
			SaveAndActionResponse response = new SaveAndActionResponse();
			response.saved = false;
			if (response.errors == null)
				response.errors = new SaveResponseErrors();
			SaveResponseErrors errors = response.errors;
			foreach (var item in items)
			{
				ChangeLogState state;
				if (changeLogStates != null && changeLogStates.TryGetValue(item.objectId, out state) && state.Bo != null && state.ToLog)
				{
					state.OldXml = new DataAccess().Get(transaction.GetConnection(), state.Bo, item.objectId);
				}
				AddDeleteOperation(item, transaction, sessionContext);
			}


            transaction.ExecuteDataArchival(items[0].objectType, errors, executeAction, response, ref deleteObjectResult, ref operationList, ref parentBODataCollection, ref problematicRecords, ref deleteAttachmentQueryList);
			// The change log is written whether or not archival produced errors.
			CommonChangeLogger.Instance.LogChangeLog(sessionContext, transaction.GetConnection(), changeLogStates);


			if (!errors.HasErrors())
			{
				BuildResponse(transaction, new Dictionary<string, SaveDataItem>(), response);
			}
			if (response.errors.HasErrors())
				response.status = "error";
			else
			{
				response.saved = true;
				response.errors = null;
				response.status = "OK";
			}
			return response;
		}

		#endregion GetMultipleObjectsForDeleteUpdate

		#region Common private methods
		/// <summary>
		/// Writes command fields into the transaction, then creates links to existing objects.
		/// BinaryData wins over Value. Values of known fields are converted to the field's data
		/// type; unknown field names pass their raw value. Null entries in Fields are skipped.
		/// Returns the collected errors; an unresolvable relationship name throws instead.
		/// </summary>
		private static SaveResponseErrors ProcessedCommandData(ISessionContext sessionContext, ObjectTransaction transaction, ObjectCommandData commandData)
		{
			SaveResponseErrors errors = new SaveResponseErrors();
			string recId = commandData.ObjectId;
			var table = Meta.Readonly.Get<ITableMetaData>(commandData.ObjectType, sessionContext);
			foreach (ObjectCommandDataFieldValue fv in commandData.Fields.Where(fv => fv != null))
			{
				if (fv.BinaryData != null)
				{
					transaction.SetUpdateField(true, recId, fv.Name, fv.BinaryData, errors);
				}
				else
				{
					object convertedValue = fv.Value;
                    if (table.Fields.ContainsKey(fv.Name) && table.Fields[fv.Name] != null)
						convertedValue =
						    DBDataTypeConversion.ConvertValueToType(table.Fields[fv.Name].DataType, fv.Value, () => CurrencyController.DefaultCurrencyDelegate(sessionContext), sessionContext);

					transaction.SetUpdateField(true, recId, fv.Name, convertedValue, errors);
				}
			}
            // With no link instructions, only the field errors are returned.
            if (commandData.LinkToExistent == null) return errors;
		    foreach (var lte in commandData.LinkToExistent)
			{
			    // An empty RelatedObjectType counts as absent. The type is then resolved from the
			    // relationship designer name, and lte.Relation is overwritten with that
			    // relationship's tag.
			    var relatedObjectType = !string.IsNullOrEmpty(lte.RelatedObjectType) ? lte.RelatedObjectType : null;
			    if (relatedObjectType == null)
				{
				    IRelationshipMetaData relationshipMetaData;
			        if (
			            !TableExtension.FindRelationshipByDesignerName(sessionContext, commandData.ObjectType,
			                lte.RelationshipName, out relatedObjectType, out relationshipMetaData))
			        {
			            throw new Exception(S._S("Unable to find business object '{0}' by relationship by name '{1}'.", commandData.ObjectType, lte.RelationshipName));
			        }
                    lte.Relation = relationshipMetaData.Tag;
				    // check relation tables in current objects - maybe it does not exists in DB
				    ObjectTransaction.ObjectOp relatedObjectOp;
				    // A related object that exists only as an op in this transaction supplies its
				    // own table ref, which can be more specific than the relationship's target
				    // type.
				    if (!string.IsNullOrEmpty(lte.RelatedObjectId) && transaction.Ops.TryGetValue(lte.RelatedObjectId, out relatedObjectOp))
				    {
				        relatedObjectType = relatedObjectOp.Table.TableRef;
				    }
				}

                // A direct related id creates one link. Otherwise search criteria select the
                // related records, and each match is linked.
                if (!string.IsNullOrEmpty(lte.RelatedObjectId))
				{
					transaction.AddLink(true, relatedObjectType, lte.RelatedObjectId, commandData.ObjectType, recId, lte.Relation);
				}
                else if (lte.SearchCriteria != null && lte.SearchCriteria.Count > 0)
				{
					ObjectQuery searchQuery = new ObjectQuery(sessionContext);
			        ObjectTable related = searchQuery.AddTable(relatedObjectType);
			        // FirstTable is the related table, the only one added to this query, so this
			        // selects its primary key.
			        ObjectField idField = searchQuery.AddField(related.TableKey, searchQuery.FirstTable.Table.PrimaryKeyFieldRef, null);

			        foreach (var sc in lte.SearchCriteria)
			        {
			            // "$function_" values (matched ignoring case) are parsed from
			            // FieldValueDisplay; other value expressions are parsed from FieldValue
			            // itself.
			            if (sc.FieldValue.StartsWith("$function_", StringComparison.OrdinalIgnoreCase))
			            {
			                sc.FieldValue = SearchConditionParser.ParseFieldValueFunction(sc.FieldValueDisplay, sessionContext);
			            }
			            else if (SearchConditionParser.IsValueExpression(sc.FieldValue))
			            {
			                sc.FieldValue = SearchConditionParser.ParseFieldValueFunction(sc.FieldValue, sessionContext);
			            }

			            // Criteria without an object id default to the related object type.
			            if (string.IsNullOrEmpty(sc.ObjectId))
			            {
			                sc.ObjectId = relatedObjectType;
			            }

			            // Criteria on another object type get a table prefix. With the empty table
			            // key, a parsed table name "Foo" and field "Name" produce "[Foo.]Name".
			            if (sc.ObjectId != relatedObjectType && !sc.FieldName.IsRelatedFieldReference())
			            {
			                var tableKey = string.Empty;
			                var tableName = SearchConditionParser.ParseTableName(sc.ObjectId);
			                sc.FieldName = "[" + tableName + "." + tableKey + "]" + sc.FieldName;
			            }
			        }

			        var conditions =
			            SearchConditionParser.BuildSearchInfoWhere(lte.SearchCriteria, related, null, null, sessionContext);

			        if (conditions != null)
			        {
			            searchQuery.AddWhere(conditions);
			        }

			        // Each returned row links one related record; an empty result links nothing
			        // and raises no error.
			        foreach (var r in searchQuery)
			        {
			            transaction.AddLink(true, relatedObjectType, r.of[idField].GetString(), commandData.ObjectType, recId, lte.Relation);
			        }
				}
			}
            return errors;
		}

        /// <summary>
        /// If fields is null, creates new empty list.
        /// </summary>
        /// <param name="commandData"></param>
        private static void SanitizeCommand(ObjectCommandData commandData)
        {
            if (commandData.Fields == null)
            {
                commandData.Fields = new List<ObjectCommandDataFieldValue>();
            }
        }

        /// <summary>
        /// Registers one transaction op per save item according to its op string, which is matched
        /// case-sensitively. Forms come from formsByObject for the item's id, otherwise an empty
        /// array. An unknown op string throws and aborts preparation.
        /// </summary>
        private static void PrepareTransaction(ObjectTransaction transaction, Dictionary<string, SaveDataItem> data, IDictionary<string, string[]> formsByObject)
		{
			foreach (SaveDataItem item in data.Values)
			{
				string[] forms = null;
				if (formsByObject != null)
				{
					formsByObject.TryGetValue(item.objectId, out forms);
				}
				if (forms == null)
				{
					forms = Enumerable.Empty<string>().ToArray();
				}
				switch (item.op)
				{
					case "update":
					    // Update ops register the submitted field names and make sure each one's
					    // referred value is available. Current values are assigned only when
					    // currentData contains the item itself, and original values only when the
					    // client sent them.
					    transaction.AddUpdate(item.objectType, item.objectId, item.values.Keys, forms);
						foreach (var key in item.values.Keys)
                        {
                            transaction.EnsureReferredValueForField(item.objectId, key);
                        }
						if (item.currentData != null && item.currentData.Objects.ContainsKey(item.objectId))
						{
							AssignCurrentValues(transaction, data, item);
						}
						if (item.originalValues != null)
						{
							AssignOriginalValues(transaction, item);
						}

						break;
					case "insert":
						// Without a master id the item is a root insert. With one, it is inserted
						// as a child, through rel2 when a rel2 name is given and through the
						// relationship tag otherwise.
						if (item.masterObjectId == null)
						{
							transaction.AddInsert(false, item.objectType, item.objectId, forms);
						}
						else
						{
						    if (item.saveItemRel2Name != null)
						    {
						        transaction.AddRel2InsertChild(false, item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.saveItemRel2Name, item.saveItemLinkDataRecID);
						    }
						    else
						    {
						        transaction.AddInsertChild(false, item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.relationshipTag, forms);
						    }
                            SaveDataItem masterItem;
							// When the master is itself being inserted in this batch, it has no
							// database state, so its client values from the item's currentData are
							// loaded for expressions.
							if (data.TryGetValue(item.masterObjectId, out masterItem) && masterItem.op == "insert" && 
								item.currentData != null && item.currentData.Objects.ContainsKey(item.masterObjectId))
							{
							    transaction.SetExpressionReferredValues(item.masterObjectType, item.masterObjectId, item.currentData.Objects[item.masterObjectId].Values, item.currentData.Objects[item.masterObjectId].PureValues);
							}
						}
						// For inserts, current and original values are assigned together, only
						// when currentData contains the item.
						if (item.currentData != null && item.currentData.Objects.ContainsKey(item.objectId))
						{
							AssignCurrentValues(transaction, data, item);
							AssignOriginalValues(transaction, item);
						}
						break;
					case "link":
						// Link and unlink items may also carry field updates, registered before
						// the link change itself.
						if (item.values != null && item.values.Count > 0)
						{
						    transaction.AddUpdate(item.objectType, item.objectId, item.values.Keys, null);
						    foreach (var key in item.values.Keys)
						    {
						        transaction.EnsureReferredValueForField(item.objectId, key);
						    }
                        }

                        if (item.saveItemRel2Name != null)
					    {
					        // A rel2 link uses the named form when a link data record id is
					        // present, and the plain rel2 link otherwise.
					        if (string.IsNullOrEmpty(item.saveItemLinkDataRecID))
					        {
					            transaction.AddRel2Link(true, item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.saveItemRel2Name);
					        }
					        else
					        {
					            transaction.AddNamedRel2Link(true, item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.saveItemRel2Name, item.saveItemLinkDataRecID);
					        }
					    }
						else
					    {
					        transaction.AddLink(true, item.objectType, item.objectId, item.masterObjectType,
					            item.masterObjectId, item.relationshipTag);
					    }	
						break;
					case "unlink":
						if (item.values != null && item.values.Count > 0)
						{
						    transaction.AddUpdate(item.objectType, item.objectId, item.values.Keys, null);
						    foreach (var key in item.values.Keys)
						    {
						        transaction.EnsureReferredValueForField(item.objectId, key);
						    }
                        }

						// The concrete type is resolved only for classic unlinks; rel2 unlinks use
						// the client's type as given.
						if (item.saveItemRel2Name != null)
					    {
					        transaction.AddRel2Unlink(true, item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.saveItemRel2Name);
					    }
						else
						{
							// we don't call simply UnLink because the client COULD specify the wrong object type
							string actualItemObjectType = GetConcreteObjectTypeFromRecord(item, transaction.SessionContext);
							transaction.AddUnlink(true, actualItemObjectType, item.objectId, item.masterObjectType, item.masterObjectId, item.relationshipTag);
						}
						break;
					case "detach":
					// Detach and delete both become delete ops here. SetData skips detach items,
					// and attachment bodies of detached items are handled after execution.
					case "delete":
						transaction.AddDelete(item.objectType, item.objectId, item.masterObjectType, item.masterObjectId, item.relationshipTag);
						break;
					default: throw new Exception(S._S("Unknown save operation: {0}", item.op));
				}
			}
		}

        /// <summary>
        /// EnsureReferredValueForField for its fields and updates the referred object op of the transaction object being built.
        /// </summary>
        /// <param name="transaction">Transaction.</param>
        /// <param name="data">Data of all save items.</param>
        /// <param name="item">Data of current item.</param>
		private static void AssignCurrentValues(ObjectTransaction transaction, Dictionary<string, SaveDataItem> data, SaveDataItem item)
		{
		    transaction.SetExpressionReferredValues(item.objectType, item.objectId, item.currentData.Objects[item.objectId].Values, item.currentData.Objects[item.objectId].PureValues);
	        SerializableDictionary<string, string> relationshipsMap;
	        if (!item.currentData.ObjectRelationships.TryGetValue(item.objectId, out relationshipsMap))
	            return;

	        IEnumerable<string> relatedIds =
	            relationshipsMap.Values.Where(r => 
                    !string.IsNullOrEmpty(r) && 
                    !transaction.Ops.ContainsKey(r) && 
                    !DataModel.IsNullRecordId(r));

	        foreach (string relatedId in relatedIds)
	        {
	            DataObject relatedObject = null;
	            // The item's own currentData is searched first, then every batch item's
	            // currentData. Any stops at the first TryGetValue that succeeds, so relatedObject
	            // holds that match; ids found nowhere are skipped.
	            if (item.currentData.Objects.TryGetValue(relatedId, out relatedObject)
                    || data.Values.Any(i => i.currentData != null && i.currentData.Objects.TryGetValue(relatedId, out relatedObject)))
	            {
                    string tableRef = relatedObject.TableRef;
	                ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, transaction.SessionContext);
	                // A composite-view table is replaced by the concrete table derived from the
	                // record id when one is found.
	                if (tableMeta.ObjectType == ObjectType.CompositeView && relatedId.IsValidRecId())
	                {
	                    ITableMetaData cvTable = tableMeta.GetCompositeViewTableMetaByCompositeRecId(relatedId, transaction.SessionContext);
	                    if (cvTable != null)
	                        tableRef = cvTable.TableRef;
	                }

                    transaction.SetExpressionReferredValues(tableRef, relatedObject.RecordId, relatedObject.Values, relatedObject.PureValues);
                }
	        }
            transaction.SetReferredRelationships(item.objectId, relationshipsMap);
        }

        /// <summary>
        /// With the default language pack, original values are set as sent. Otherwise the pure
        /// values are set first, then localized originals for fields with no pure value. A
        /// validated field is left out when its id field has a pure value, and fields unknown to
        /// the table are dropped.
        /// </summary>
        private static void AssignOriginalValues(ObjectTransaction transaction, SaveDataItem item)
        {
            if (transaction.SessionContext.IsDefaultLanguagePack())
            {
                transaction.SetOriginalValues(item.objectType, item.objectId, item.originalValues);
            }
            else
            {
                transaction.SetOriginalValues(item.objectType, item.objectId, item.pureOriginalValues);

                // Get a copy of the definition.
                ObjectTransaction.ObjectOp valOp = transaction.AddObjectOp(item.objectType, item.objectId);

                // Example: a plain field with only a localized original is kept, while a validated
                // field whose id field has a pure value is left out.
                Dictionary<string, object> originalValues = new Dictionary<string, object>();

                foreach (var fieldName in item.originalValues.Keys.Where(f => !item.pureOriginalValues.ContainsKey(f)))
                {
                    IFieldMetaData field;

                    if (valOp.Table.Fields.TryGetValue(fieldName, out field))
                    {
                        if (!field.IsValidatedField() || !item.pureOriginalValues.ContainsKey(field.ValidatedIdFieldName()))
                        {
                            originalValues.Add(fieldName, item.originalValues[fieldName]);
                        }
                    }
                }

                transaction.SetOriginalValues(item.objectType, item.objectId, originalValues);
            }
        }

        /// <summary>
        /// Writes each non-detach item's values into its op, which must already exist in Ops. A
        /// field is written when its value is not null or empty, or when an original value exists
        /// and is a different object (object != compares references). Example: values {A:"x",
        /// B:null, C:""} with no originals gives fieldSet {A}.
        /// </summary>
        internal static void SetData(ObjectTransaction transaction, Dictionary<string, SaveDataItem> data, SaveResponseErrors errors, ISessionContext sessionContext)
        {
            foreach (var item in data.Values.Where(i => i.op != "detach"))
            {
                ObjectTransaction.ObjectOp op = transaction.Ops[item.objectId];
                var fieldSet = new HashSet<string>(
                            item.values.Where(p => !p.Value.IsNullOrEmptyValue() || (item.originalValues != null && item.originalValues.ContainsKey(p.Key) && item.originalValues[p.Key] != p.Value))
                            .Select(p => p.Key));
                if (item.op == "update")
                {
                    // A data conflict on an update item ends the whole loop, so later items
                    // receive no values.
                    CheckDataConflict(transaction, item, errors);
                    if (errors.HasDataConflictError())
                    {
                        return;
                    }
                }
                else if (item.op == "insert" && item.currentData != null && item.currentData.Objects.ContainsKey(item.objectId))
                {
                    DataObject dataObject = item.currentData.Objects[item.objectId];
                    var currentDataFieldSet = new HashSet<string>(dataObject.Values
                            .Where(p => !item.values.ContainsKey(p.Key) && (!p.Value.IsNullOrEmptyValue() || (item.originalValues != null && item.originalValues.ContainsKey(p.Key) && item.originalValues[p.Key] != p.Value)))
                            .Select(p => p.Key));
                    currentDataFieldSet.ForEach(f => fieldSet.Add(f));
                    transaction.SetUpdateFieldsInternal(item.objectId, 
                        dataObject.Values.Where(p => currentDataFieldSet.Contains(p.Key)), 
                        errors, 
                        dataObject.PureValues, 
                        item.textFields,
                        fieldSet);
                }

                if (fieldSet.Any())
                {
                    List<string> orderedFieldNames;
                    // With a client order, fieldSet is sorted by each field's position. A
                    // component or complex field without its own position takes the position of
                    // its complex field or of its first listed component, and a field with no
                    // position gets 0. Force-autofill fields are shifted by the field count so
                    // they come last.
                    if (item.valuesOrder != null)
                    {
                        orderedFieldNames = new List<string>(fieldSet);
                        orderedFieldNames.Sort(
                            (s1, s2) =>
                            {
                                int pos1 = 0, pos2 = 0;
                                if (!item.valuesOrder.TryGetValue(s1, out pos1))
                                {
                                    IFieldMetaData fieldMeta;
                                    if (op.Table.Fields.TryGetValue(s1, out fieldMeta) && fieldMeta.IsComplexField())
                                    {
                                        if (fieldMeta.IsComponentField())
                                        {
                                            item.valuesOrder.TryGetValue(fieldMeta.ComplexFieldName(), out pos1);
                                        }
                                        else
                                        {
                                            // FirstOrDefault is used for the side effect of
                                            // TryGetValue: pos1 keeps the position of the first
                                            // component that has one.
                                            fieldMeta.ComponentFieldNames().FirstOrDefault(f => item.valuesOrder.TryGetValue(f, out pos1));
                                        }
                                    }
                                }
                                if (!item.valuesOrder.TryGetValue(s2, out pos2))
                                {
                                    IFieldMetaData fieldMeta;
                                    if (op.Table.Fields.TryGetValue(s2, out fieldMeta) && fieldMeta.IsComplexField())
                                    {
                                        if (fieldMeta.IsComponentField())
                                        {
                                            item.valuesOrder.TryGetValue(fieldMeta.ComplexFieldName(), out pos2);
                                        }
                                        else
                                        {
                                            fieldMeta.ComponentFieldNames().FirstOrDefault(f => item.valuesOrder.TryGetValue(f, out pos2));
                                        }
                                    }
                                }
                                if (item.forceAutoFill != null)
                                {
                                    if (item.forceAutoFill.ContainsKey(s1))
                                    {
                                        // Example: order {A:1, B:2}, fields {A, B, C},
                                        // forceAutoFill {A}: A becomes 1+3=4, B stays 2, C is 0,
                                        // so the order is C, B, A.
                                        pos1 += orderedFieldNames.Count;
                                    }
                                    if (item.forceAutoFill.ContainsKey(s2))
                                    {
                                        pos2 += orderedFieldNames.Count;
                                    }
                                }
                                return pos1 - pos2;
                            }
                        );
                    }
                    else
                    {
                        // Without a client order, the op's own autofill ordering decides.
                        orderedFieldNames = op.SortedAutoFillFields.ToList();
                    }
                    var fieldComparer = new ObjectTransaction.ObjectOp.FieldDependencyComparer(orderedFieldNames);
                    // Values are written in the order given by the dependency comparer built from
                    // the ordered names, and fieldSet tells SetUpdateFieldsInternal which fields
                    // to apply.
                    transaction.SetUpdateFieldsInternal(item.objectId, item.values.OrderBy(p => p.Key, fieldComparer), 
                        errors, item.pureValues, item.textFields, fieldSet);
                }
            }
        }

        /// <summary>
        /// Compares, for each submitted field, the client's original value, the new value and the
        /// current database value. A field conflicts only when all three differ after the tolerance
        /// rules below. Example: original "A", new "B", database "C" conflicts; database "A" or "B"
        /// does not.
        /// </summary>
        private static void CheckDataConflict(ObjectTransaction transaction, SaveDataItem saveDataItem, SaveResponseErrors errors)
        {
            ObjectTransaction.ObjectOp transactionOperation = transaction.Ops[saveDataItem.objectId];
            ITableMetaData tableMeta = transactionOperation.Table;
            // Database values, both filtered and unfiltered, are loaded for exactly the submitted
            // fields before any comparison.
            transactionOperation.EnsureDbValueForFields(saveDataItem.values.Keys);
            transactionOperation.FetchUnfilteredDbValues();
            // A null RealId means the record was not found in the database; a single error is
            // added and no fields are compared.
            if (transactionOperation.RealId == null)
            {
                string errMessage = string.Format(
                    "The database record of {0} has changed while you were editing and cannot be saved: operation {1}, relationship {2}.",
                    transactionOperation,
                    transactionOperation.OpKind,
                    transactionOperation.Relationship != null ? transactionOperation.Relationship.DesignerName : "N/A");
                _logger.LogWarn("DAT-LYR-001100", SubSystemID.DAL, LoggingContext.FromHttpContext(transaction.SessionContext.GetHttpContext()), errMessage);
                errors.AddError(errMessage);
            }
            else
            {
                foreach (var fieldValue in saveDataItem.values)
                {
                    string fieldName = fieldValue.Key;
                    object newValueFromClient = fieldValue.Value;
                    // The indexer requires every submitted key to be a table field; SanitizeData
                    // has already removed other keys from update items.
                    IFieldMetaData fieldMeta = tableMeta.Fields[fieldName];

                    // Hidden, non-stored, password, encrypted, image and schedule fields are never
                    // conflict-checked.
                    if (fieldMeta.HideFromUI || !fieldMeta.Stored || fieldMeta.DataType == DBDataType.Password ||
                        fieldMeta.DataType == DBDataType.EncryptedText || fieldMeta.DataType == DBDataType.ImageData ||
                        fieldMeta.DataType == DBDataType.Schedule)
                    {
                        continue;
                    }

                    object originalValueFromClient;

                    // Without an original value from the client, there is nothing to compare
                    // against, so the field is skipped.
                    if (saveDataItem.originalValues == null || !saveDataItem.originalValues.TryGetValue(fieldName, out originalValueFromClient)) continue;

                    Func<string> getLocalizedNegativePattern = () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext);
                    originalValueFromClient = DBDataTypeConversion.ConvertValueToType(
                        fieldMeta.DataType, originalValueFromClient, getLocalizedNegativePattern, transaction.SessionContext);

                    //if originalValue==newValue can be ignored
                    if (DBDataTypeConversion.ValuesEqualByDBDataType(originalValueFromClient, newValueFromClient,
                        fieldMeta.DataType, getLocalizedNegativePattern))
                        continue;

                    object currentValueFromDb;
                    // On update ops, a field missing from the loaded database values is skipped
                    // rather than treated as changed.
                    if (!transactionOperation.TryGetDatabaseValue(fieldName, out currentValueFromDb) &&
                        transactionOperation.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
                    {
                        // HACK: if field is not added to object model, TryGetDatabaseValue will be false, but it doesn't mean our data changed in database
                        continue;
                    }

                    bool stringType = DBDataTypeConversion.IsStringType(fieldMeta.DataType);
                    if (currentValueFromDb is string)
                    {
                        // remove unwanted control characters from DB value
                        currentValueFromDb = ((string) currentValueFromDb).Replace("\u2028", "").Replace("\u2029", "");
                    }

                    // Hotfix: New Language Packs require that we retrieve correct neutral strings from db.
                    if (!DBDataTypeConversion.ValuesEqualByDBDataType(originalValueFromClient, currentValueFromDb,
                            fieldMeta.DataType, getLocalizedNegativePattern) &&
                        !transaction.SessionContext.IsDefaultLanguagePack()
                        && (fieldMeta.IsLocalizable || fieldMeta.IsValidatedField()))
                    {
                        ObjectTransaction.ObjectOp.FieldValue transactionOperationFieldValue;
                        if (transactionOperation.TryGetFieldValue(fieldName, out transactionOperationFieldValue)
                            && transactionOperationFieldValue.HasNeutralDatabaseValue)
                        {
                            currentValueFromDb = transactionOperationFieldValue.NeutralDatabase;
                        }
                    }

                    // The database still holds what the client started from, so the change is
                    // safe.
                    if (DBDataTypeConversion.ValuesEqualByDBDataType(originalValueFromClient, currentValueFromDb,
                        fieldMeta.DataType,
                        getLocalizedNegativePattern))
                        continue;

                    // HACK: We think this is not a data conflict, as passing from DB we don't want to differentiate false/null
                    if (originalValueFromClient is bool && !((bool) originalValueFromClient) && currentValueFromDb == null)
                        continue;

                    // For string types, an empty original is tolerated when either the new value
                    // or the database value is also null or "".
                    if (stringType &&
                        ((IsNullOrEmptyString(originalValueFromClient) && IsNullOrEmptyString(newValueFromClient)) ||
                         (IsNullOrEmptyString(originalValueFromClient) && IsNullOrEmptyString(currentValueFromDb))))
                    {
                        // ignore empty string in dictionary vs null in db
                        continue;
                    }


                    // The database already holds the new value, so writing it causes no conflict.
                    if (DBDataTypeConversion.ValuesEqualByDBDataType(currentValueFromDb, newValueFromClient, fieldMeta.DataType, getLocalizedNegativePattern))
                        continue;

                    if (stringType)
                    {
                        string str = originalValueFromClient as string;

                        // An original containing both '<' and '>' that matches the database once
                        // HTML-encoded is not a conflict.
                        if (!string.IsNullOrEmpty(str)
                            && str.Contains('<')
                            && str.Contains('>')
                            && DBDataTypeConversion.ValuesEqualByDBDataType(WebUtility.HtmlEncode(str), currentValueFromDb,
                                fieldMeta.DataType, getLocalizedNegativePattern))
                        {
                            // ignore string in dictionary HTML vs string in db that differ by encoded html symbols
                            continue;
                        }
                        else if (fieldMeta.IsLinkField() && fieldMeta.FieldName.EndsWith("_Category") &&
                                 ((!IsNullOrEmptyString(str) &&
                                   str.StartsWith("Bradalin_CompositeContract_")) ||
                                  (!IsNullOrEmptyString(newValueFromClient) &&
                                   ((string) newValueFromClient).StartsWith("Bradalin_CompositeContract_")) ||
                                  (!IsNullOrEmptyString(currentValueFromDb) &&
                                   ((string) currentValueFromDb).StartsWith("Bradalin_CompositeContract_"))))
                        {
                            // ignore partial support for freeform contracts at composite relationship level
                            continue;
                        }
                    }

                    // The conflict error carries the display name (or the field name when none is
                    // set) and all three values, so the client can show them.
                    string fieldDisplayName = string.IsNullOrEmpty(fieldMeta.DisplayName)
                        ? fieldName
                        : fieldMeta.DisplayName;
                    errors.AddDataConflictError(saveDataItem.objectId, transactionOperation.Table.TableRef, null, fieldName, fieldDisplayName,
                        originalValueFromClient, newValueFromClient, currentValueFromDb);
                }
            }
        }

        private static bool IsNullOrEmptyString(object originalValue)
        {
            // Only null or exactly "" counts; whitespace strings and non-string values are not
            // empty.
            return originalValue == null || originalValue as string == "";
        }

        internal static IDictionary<string, object> CheckDBCalculatedFields(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, IDictionary<string, object> values)
        {
            // CheckNonStoredFieldsInternal may return the caller's own dictionary, so a copy is
            // taken before values are replaced below; this keeps op.Statement.Values unchanged.
            var result = CheckNonStoredFieldsInternal(transaction, op, values);
            var response = new Dictionary<string, object>(result);
            
            IFieldMetaData fieldMeta = null;
            // Where is lazy: its TryGetValue fills fieldMeta for each key just before the loop
            // body runs, so the body always sees the metadata of the current key. Keys that are
            // not table fields are skipped.
            foreach (string key in result.Keys.Where(k => op.Table.Fields.TryGetValue(k, out fieldMeta)))
            {
                switch (fieldMeta.DataType)
                {
                    // DateCS values are re-read from the op and wrapped as Date when they parse as
                    // a DateTime; unparsable values stay as computed.
                    case DBDataType.DateCS:
                        DateTime value;
                        object calcValue;
                        if (op.TryGetValue(key, out calcValue) && calcValue != null && DateTime.TryParse(calcValue.ToString(), out value))
                        {
                            response[key] = new Date(value); // fix for IRISSD-73660
                        }
                        break;
                    case DBDataType.Currency:
                        object currency;
                        // For currency fields, the op's value replaces the computed one only when
                        // it is already a Currency.
                        if (op.TryGetValue(key, out currency) && currency is Currency)
                        {
                            response[key] = currency;
                        };
                        break;
                }
            }
            return response;
        }

        /// <summary>
        /// Builds the value set sent to the client for an op: evaluated calculated fields, then
        /// visible non-stored op values, then the supplied values, with language-suffixed keys
        /// handled separately. Refer ops get the input unchanged, and when nothing is added the
        /// same input instance is returned.
        /// </summary>
        private static IDictionary<string, object> CheckNonStoredFieldsInternal(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, IDictionary<string, object> values)
        {
            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Refer)
            {
                return values; // for 'refer' objects nothing to do really
            }

            Dictionary<string, object> response = null;
            ObjectTransactionFieldResolver transactionResolver = null;
            foreach (var fieldCalc in op.Table.CalculatedRules)
            {
                IFieldMetaData fieldMeta;
                if (!op.Table.Fields.TryGetValue(fieldCalc.Key, out fieldMeta))
                {
                    // A calculated rule keyed to a field the table lacks throws before any
                    // evaluation.
                    throw new ExpressionException(S._E("Error when evaluating {0}. Undefined field '{1}'.",
                        fieldCalc.Value.CalculatedExpression != null ? fieldCalc.Value.CalculatedExpression.Name : "expression",
                        fieldCalc.Key));
                }

                object resolvedValue = "";
                bool evaluated = false;
                // Only rules flagged to recalculate on load, or of the Stored calculated type, are
                // evaluated, and only when they have an expression.
                if (fieldCalc.Value.RecalculateOnLoad || fieldCalc.Value.Calculated == CalculatedType.Stored)
                {
                    if (fieldCalc.Value.CalculatedExpression != null)
                    {
                        // One field resolver is created lazily and shared by all rules of this op.
                        if (transactionResolver == null)
                        {
                            transactionResolver = new ObjectTransactionFieldResolver(transaction, op.Id);
                        }

                        ObjectTransactionRecordSelector recordSelector = new ObjectTransactionRecordSelector(transaction,
                            transactionResolver, null, null);
                        PromptData.FieldInfo fieldInfo = new PromptData.FieldInfo
                        {
                            FieldName = fieldMeta.FieldName
                        };
                        try
                        {
                            resolvedValue = ExpressionEvalContext.GetValueOrPrompt(fieldCalc.Value.CalculatedExpression, transactionResolver, null, transaction.SessionContext,
                                transaction.GetConnection(), null, op.Table.TableRef, fieldInfo,
                                null, null, fieldCalc.Value.Name, recordSelector, null, null, null, null, null);
                            object resV;
                            // When conversion to the field's data type fails, the raw evaluated
                            // value is kept.
                            var suc = DBDataTypeConversion.TryConvertValueToType(fieldMeta.DataType, resolvedValue, out resV,
                                null, transaction.SessionContext);
                            if (suc.ok)
                            {
                                resolvedValue = resV;
                            }
                            evaluated = true;
                        }
                        catch (InvalidOperationException)
                        {
                            throw;
                        }
                        catch (ExpressionException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            var ex2 = new ExpressionException(S._E("Error when evaluating {0}.",
                                fieldCalc.Value.CalculatedExpression.Name), ex);
                            _logger.LogError("DAT-LYR-001101", SubSystemID.DAL, LoggingContext.FromHttpContext(transaction.SessionContext.GetHttpContext()), ex2);
                            throw ex2;
                        }
                    }
                }

                // A rule that was not evaluated is skipped unless its field is a Password field;
                // such fields are added with the empty-string default, which masks them.
                if (!evaluated && fieldMeta.DataType != DBDataType.Password)
                {
                    continue;
                }

                if (response == null)
                {
                    response = new Dictionary<string, object>();
                }
                response.Add(fieldMeta.FieldName, resolvedValue);
            }

            // add stored field values
            foreach (var f in op.Table.Fields)
            {
                if (f.Value.HideFromUI)
                {
                    continue;
                }

                if (response != null && response.ContainsKey(f.Key))
                {
                    continue;
                }

                if (values.ContainsKey(f.Key))
                {
                    continue;
                }

                if (f.Value.Stored)
                {
                    continue;
                }

                if (!op.Values.ContainsKey(f.Key))
                {
                    continue;
                }

                if (f.Value.IsComplexField())
                {
                    continue;
                }

                object opValue;
                if (!op.TryGetValue(f.Key, out opValue) || opValue == null)
                {
                    continue;
                }

                if (response == null)
                {
                    response = new Dictionary<string, object>();
                }
                response[f.Key] = opValue;
            }

            if (response == null)
            {
                return values;
            }

            string lpExt = null; // cache for language pack extension

            //Chuck out field in values by response.
            //response format {key:Language_Pack_Code}
            foreach (KeyValuePair<string, object> p in values.Where(p => !response.ContainsKey(p.Key)))
            {
                if (op.Table.Fields.ContainsKey(p.Key))
                {
                    object val = GetTranslatedValue(transaction, op, p);
                    response.Add(p.Key, val);
                }
                else
                {
                    // expressions that return multiple values are returned with _LanguageCode ext. we don't have to use them
                    if (!transaction.SessionContext.IsDefaultLanguagePack())
                    {
                        var key = p.Key;
                        // The current pack code is cached with '-' replaced by '_'. For example,
                        // pack "de-DE" gives suffix "de_DE", and key "Subject_de_DE" maps to field
                        // "Subject".
                        var ext = lpExt ?? (lpExt = transaction.SessionContext.LanguagePack().Replace("-", "_"));
                        if (key.EndsWith(ext))
                        {
                            // The extra 1 also strips the '_' separating the field name from the
                            // suffix.
                            string fk = p.Key.Substring(0, p.Key.Length - lpExt.Length - 1);
                            if (op.Table.Fields.ContainsKey(fk) && op.Table.Fields[fk].IsLocalizable)
                            {
                                // ignore translated field
                                continue;
                            }
                        }
                    }

                    var found = false;
                    // A key that is not the current pack's translation must still match some
                    // supported pack's suffix on a localizable field; otherwise it is reported as
                    // undefined. Replacing '-' with '_' keeps the length, so item.Length is the
                    // suffix length.
                    foreach (var item in transaction.SessionContext.GetSupportedLanguagePacks(transaction.GetConnection()))
                    {
                        if (p.Key.EndsWith(item.Replace("-", "_")))
                        {
                            string fk = p.Key.Substring(0, p.Key.Length - item.Length - 1);
                            if (op.Table.Fields.ContainsKey(fk) && op.Table.Fields[fk].IsLocalizable)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        throw new ExpressionException(S._E("Error adding result value to response. Undefined field '{0}'.", p.Key));
                    }
                }
            }
            
            return response;
        }

        /// <summary>
        /// Returns a validated field's value in the session language after commit when the computed
        /// value differs from the op's stored value. Otherwise, or when no match is found, the
        /// value is returned unchanged.
        /// </summary>
        private static object GetTranslatedValue(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, KeyValuePair<string, object> p)
        {
            object val = p.Value;

            if (op.State == ObjectTransaction.ObjectOp.OpState.AfterCommit 
                && p.Value != null && !string.IsNullOrEmpty(val.ToString())
                && !transaction.SessionContext.IsDefaultLanguagePack())
            {
                // calculated value for multi lang pack may not correspond to ops value
                if (op.Table.ValidatedFields.ContainsKey(p.Key)
                    && op.TryGetValue(p.Key, out var opVal)
                    && !Equals(opVal, val)) // opVal is neutral lang pack!
                {
                    ObjectQuery extQuery = new ObjectQuery(transaction.SessionContext);
                    extQuery.AddTable(op.Table.TableRef);
                    ObjectField extField = extQuery.GetField(op.Table.TableRef, p.Key, null);
                    IValidatedFieldMetaData vm = op.Table.ValidatedFields[p.Key];
                    FieldValidationTable fv = vm.ValidatedFieldMetaData2FieldValidationTable(transaction.SessionContext);
                    // A translatable field looks up the validation list record by the id field's
                    // value and takes element 1 of the row; a missing row leaves the value
                    // unchanged.
                    if (extField.ValueCanBeTranslated)
                    {
                        if (op.TryGetValue(vm.ValidatedIdFieldRef, out var valOpVal) && valOpVal != null)
                        {
                            object[] r = ValidationListDataController.GetValidationListRecordByIdWithoutCondition(valOpVal.ToString(), op.Table, p.Key, fv, transaction.SessionContext);
                            if (r != null) val = r[1];
                        }
                    }
                    else  
                    { 
                        ITableMetaData vt = Meta.Readonly.Get<ITableMetaData>(fv.ValidationTableRef, transaction.SessionContext);
                        var f = FieldRefOrigin.ToThisRecord(fv.StoreFieldRef);
                        // Otherwise the validation table's store field must itself be validated
                        // and translatable. The rows are then scanned for one whose element 3
                        // equals the value, and element 1 of the first match is used.
                        if (vt.ValidatedFields.ContainsKey(f))
                        {
                            ObjectQuery searchQuery = new ObjectQuery(transaction.SessionContext);
                            ObjectTable related = searchQuery.AddTable(fv.ValidationTableRef);
                            if (searchQuery.GetField(fv.ValidationTableRef, f, null).ValueCanBeTranslated)
                            {
                                var vaildateData = ValidationListDataController.GetValidationListDataWithoutCondition(fv.ValidationTableRef, FieldRefOrigin.ToThisRecord(fv.StoreFieldRef), null, null, transaction.SessionContext);

                                for (int i = 0; i <  vaildateData.Data.Count; i++)
                                {
                                    if (vaildateData.Data[i][3].Equals(p.Value))
                                    {
                                        val = vaildateData.Data[i][1];
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return val;
        }

        private static void RemovePasswordsFromResponse(ObjectTransaction.ObjectOp op, SaveAndActionResponse response)
        {
            SerializableDictionary<string, object> opDictionary;
            if (response.objectValues.TryGetValue(op.Id, out opDictionary))
            {
                // Matches are collected with ToList before removal, because the dictionary cannot
                // be changed while it is being enumerated.
                opDictionary.Where(f => op.Table.Fields.ContainsKey(f.Key) && op.Table.Fields[f.Key].DataType == DBDataType.Password)
                .ToList()
                .ForEach(f => opDictionary.Remove(f.Key));
            }
        }

        private static void RemoveBinaryFromResponse(ObjectTransaction.ObjectOp op, SaveAndActionResponse response)
        {
            // Blob and File values are set to null rather than removed, so the keys stay in the
            // response. The keys are collected first, so the dictionary is not modified during
            // enumeration.
            foreach (var kvp in response.objectValues)
            {
                if (kvp.Key == op.Id)
                {
                    List<string> keysToUpdate = new List<string>();
                    foreach (var childKeyValuePair in kvp.Value)
                    {
                        IFieldMetaData fieldMeta;
                        
                        if (op.Table.Fields.TryGetValue(childKeyValuePair.Key, out fieldMeta))
                        {
                            if (fieldMeta.DataType == DBDataType.Blob || fieldMeta.DataType == DBDataType.File )
                            {
                                keysToUpdate.Add(childKeyValuePair.Key);
                            }
                        }
                    }

                    foreach (string key in keysToUpdate)
                    {
                        kvp.Value[key] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Adds every object reachable from the given ids to the data model, breadth first. Each
        /// round adds unseen ids and gathers their related ids for the next round, and ids already
        /// in the model are skipped, so cycles end. Example: new op N relates to B and B relates
        /// back to N; B is added, and N is already present, so the next round is empty.
        /// </summary>
        private static void AddAllTransactionObjectsToResponse(DataModel dataModel, ObjectTransaction transaction, ICollection<string> relatedObjectIds, 
            ObjectTransaction.ObjectOp actionOp)
        {
            while (relatedObjectIds.Count > 0)
            {
                var related = new HashSet<string>();
                // The filter is evaluated lazily for each element, after earlier Adds in the same
                // round, so a repeated id in one round is skipped instead of added twice.
                foreach(var id in relatedObjectIds.Where(rid => rid != null && !dataModel.Objects.ContainsKey(rid)))
                {
                    ObjectTransaction.ObjectOp relOp;
                    if (!transaction.Ops.TryGetValue(id, out relOp))
                    {
                        // Ids may be real database ids rather than op keys, so ops are also
                        // matched by RealId. Unresolved ids are logged and skipped, not thrown.
                        relOp = transaction.Ops.Values.FirstOrDefault(o => o.RealId == id);
                        if (relOp == null)
                        {
                            string message = string.Format("DataModel that is about to be sent to client contains an object reference '{0}', but such object was not found in the DataModel. The reference is related to {1}.", id, actionOp);
                            _logger.LogWarn("DAT-LYR-001102", SubSystemID.DAL, Logging.SessionLoggingContext.Get(transaction.SessionContext), message);
                            continue;
                        }
                    }
                    var dataObject = relOp.ToDataObject();
                    dataModel.Objects.Add(id, dataObject);
                    dataModel.ObjectRelationships.Add(id, new SerializableDictionary<string, string>(relOp.GetClassicRelatedIdsDictionary()));
                    related.UnionWith(relOp.GetAllRelatedIds());
                }
                relatedObjectIds = related;
            }
        }

        private static void SanitizeData(Dictionary<string, SaveDataItem> data, ISessionContext context)
        {
            foreach (var item in data.Values.Where(i => i.values != null))
            {
                if (item.op == "update" || item.op == "insert")
                {
                    ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(item.objectType, context);
                    if (table == null)
                        throw new Exception(S._S("definition for business object {0} was not found", item.objectType));

                    // Keys are copied to a list before removal. Only update and insert items are
                    // filtered, and an unknown business object throws.
                    foreach (string badKey in new List<string>(item.values.Keys).Where(key => !table.Fields.ContainsKey(key)))
                        item.values.Remove(badKey);
                }
            }
        }

        private static SaveAndActionResponse GetErrorResponse(SaveAndActionResponse response, ObjectTransaction transaction)
        {
            // status becomes "error" only for response errors. Prompt-required responses are built
            // from the transaction with empty client data, and their status is left as it is.
            if (response.errors.HasResponseErrors())
            {
                response.status = "error";
            }
            else if (response.IsPromptRequired)
            {
                BuildResponse(transaction, new Dictionary<string, SaveDataItem>(), response);
            }
            return response;
        }
        #endregion Common private methods

        /// <summary>
        /// Writes error message to response. 
        /// If there are prompt data in response, but response is not required, message is ignored. It's only written to log if there is prompt data.
        /// Otherwise response.errors.IsPromptRequired is being set and message is to be ignored entirely.
        /// If exception is a DataConflictException the DataConflictErrors field of response is set.
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="data">Can be null.</param>
        /// <param name="response"></param>
        /// <param name="ex"></param>
        internal static void AddResponseError(ISessionContext sessionContext, Dictionary<string, SaveDataItem> data, SaveAndActionResponse response, Exception ex)
        {
            // A prompt sets the flag and returns; no message is added and nothing is logged.
            if (ex is PromptException)
            {
                response.errors.IsPromptRequired = true;
                return;
            }

            if (ex is ExpressionException)
            {
                // Every message in the exception chain becomes a separate error.
                foreach (var message in ex.GetNestedExceptions().Select(e => e.Message))
                {
                    response.errors.AddError(message);
                }
            }
            else if (ex is UserInterfaceException uie)
            {
                // A UI exception's internal message is preferred when it is not blank.
                var errMessage = String.IsNullOrWhiteSpace(uie.InternalMessage) ? uie.Message : uie.InternalMessage;
                response.errors.AddError(errMessage);
            }
            else
            {
                response.errors.AddError(ex.Message);
            }

            // SaaS exceptions also carry their structured data and internal message into the
            // response.
            if (ex is ExceptionBase)
            {
                var exceptionData = ((ExceptionBase) ex).GetSaasExceptionData();
                exceptionData.InternalMessage = ((ExceptionBase) ex).InternalMessage;
                response.errors.saasExceptionData = exceptionData;
            }

            // When the tenant's log level permits it, the log lists each item's op, type, id and
            // field names; field values are not included.
            if (_logger.GetTenantLogLevel(sessionContext.ApplicationID(), SubSystemID.DAL) <= LogLevel.Error)
            {
                var processedData = data?.ToDictionary(d => d.Key, d => new { d.Value.op, d.Value.objectType, d.Value.objectId, fields = d.Value.values?.Keys });
                string errMessage = data != null && data.Count > 0 ? $"Following data was being processed: {JsonConvert.SerializeObject(processedData)}." : null;
                _logger.LogError("DAT-LYR-001103", SubSystemID.DAL, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex, errMessage);
            }
        }

        /// <summary>
         /// Reads image bytes from the database server and request response stream.
         /// </summary>
         /// <param name="imageId"></param>
         /// <param name="sessionId"></param>
         /// <param name="connection"></param>
         /// <returns></returns>
        private static byte[] ReadImageBytes(string imageId, string sessionId, IConnection connection)
        {
            // Reads the upload stored for this id and session only. SingleOrDefault returns null
            // when no row matches and throws when several do. Only the Data column is used.
            using (Query query = new Query {  Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table("Bradalin_ops_session_blob_storage", null, null, null, null));
                query.AddFields("Type", "Data");
                query.AddWhere(r => r.tf["Id"] == imageId && r.tf["SessionId"] == sessionId);
                return query.Select(r => r.tf["Data"].FetchByteArray()).SingleOrDefault();
            }
        }

        /// <summary>
        /// Replaces upload ids and cache ids in the item values with the stored bytes. One
        /// connection is opened on first need, shared by all reads, and closed in finally even when
        /// a size or missing-upload check throws.
        /// </summary>
        internal static void GetUploadedImagesAndCachedAttachments(Dictionary<string, SaveDataItem> data, ISessionContext context)
        {
            IConnection connection = null;
            try
            {
                // upload binaries  
                foreach (var item in data.Values)
                {
                    var copyItem = item;
                    var tableMeta = Meta.Readonly.Get<ITableMetaData>(copyItem.objectType, context, connection);
                    // uploadedImageIds keys are read through the values indexer, so each key must
                    // be present in values. Only fields with a non-null value and a non-blank
                    // upload id are loaded.
                    if (item.uploadedImageIds != null && item.uploadedImageIds.Keys.Any(f => item.values[f] != null))
                    {
                        foreach (var fieldName in item.uploadedImageIds.Keys.Where(f => copyItem.values[f] != null && !string.IsNullOrWhiteSpace(item.uploadedImageIds[f])))
                        {
                            connection = connection ?? new Connection(context);
                            var imageData = ReadImageBytes(item.uploadedImageIds[fieldName], context.SessionId(), connection);
                            if (imageData == null)
                                throw new ArgumentException(S._S("Uploaded image for field {0} was not found.", fieldName));
                            IFieldMetaData fieldMeta;
                            // A Length of 0 means no limit. Example: Length 1000 and 1500 bytes
                            // read throws, naming the display name when one is set.
                            if (tableMeta.Fields.TryGetValue(fieldName, out fieldMeta) && imageData.Length > fieldMeta.Length && fieldMeta.Length != 0)
                                throw new ArgumentException(S._S("Data size exceeds maximum of {0} bytes for field {1}.", tableMeta.Fields[fieldName].Length, String.IsNullOrEmpty(tableMeta.Fields[fieldName].DisplayName) ? fieldName : tableMeta.Fields[fieldName].DisplayName));
                            item.values[fieldName] = imageData;
                        }
                    }

                    // remove symbolic image field names.
                    foreach (string fieldName in item.values.Keys.Where(f => (item.attachementCacheIds == null || !item.attachementCacheIds.ContainsKey(f)) && tableMeta.Fields.TryGetValue(f, out var fieldMeta) && DBDataTypeConversion.IsBinaryType(fieldMeta.DataType) && item.values[f] is string).ToList())
                    {
                        item.values[fieldName] = null;
                    }

                    // Handle cached attachments.
                    if (item.attachementCacheIds != null)
                    {
                        // Cached attachments are read only for fields with a non-null value and
                        // are subject to the same size limit as uploaded images.
                        foreach (var fieldName in item.attachementCacheIds.Keys.Where(f => item.values[f] != null))
                        {
                            connection = connection ?? new Connection(context);
                            var content = CachedAttachment.Read(item.attachementCacheIds[fieldName], connection);
                            IFieldMetaData fieldMeta;
                            if (tableMeta.Fields.TryGetValue(fieldName, out fieldMeta) && content.Length > fieldMeta.Length && fieldMeta.Length != 0)
                                throw new ArgumentException(S._S("Attachment size exceeds maximum of {0} bytes for field {1}.{2}.", fieldMeta.Length, tableMeta.DesignerName, String.IsNullOrEmpty(fieldMeta.DisplayName) ? fieldName : fieldMeta.DisplayName));
                            item.values[fieldName] = content;
                        }
                    }
                }
            }
            finally
            {
                connection?.Close();
            }
        }

        /// <summary>
        /// Deletes the specified attachment BO body from http file store and attachment library.
        /// </summary>
        /// <param name="attachment"></param>
        /// <param name="attachmentsConfiguration"></param>
        /// <param name="connection"></param>
        private static void DeleteAttachment(AttachmentEntity attachment, AttachmentsConfiguration attachmentsConfiguration, IConnection connection)
        {
            // A null attachment throws before the body deletion call.
            if (attachment == null)
            {
                throw new ArgumentNullException("attachment", "Cannot delete null attachment.");
            }
            AttachmentsController.DeleteAttachmentBody(attachment, connection, attachmentsConfiguration);
        }
        
        #region Attachment Object Operations
        private static void AddDeleteOperation(SaveDataItem item, ObjectTransaction transaction, ISessionContext sessionContext)
		{
		    // The concrete type is resolved first, so a delete submitted under a base type acts on
		    // the record's actual type.
		    var concreteType = GetConcreteObjectTypeFromRecord(item, sessionContext);
		    transaction.AddDelete(concreteType, item.objectId, item.masterObjectType, item.masterObjectId,
		        item.relationshipTag);
		}
        #endregion Attachment Object Operations

        private static string GetConcreteObjectTypeFromRecord(SaveDataItem item, ISessionContext sessionContext)
        {
            // New record ids keep the client type, because such records cannot be looked up.
            if (DataModel.IsNewRecordId(item.objectId))
            {
                // Action semantics are that even abstract objects can be processed using actions, with types defined explicitly.
                return item.objectType;
            }
            var metadata = Meta.Readonly.Get<ITableMetaData>(item.objectType, sessionContext);
            // Only base types are resolved from the record id; a missing definition or a non-base
            // type keeps the given type.
            if (metadata != null && metadata.IsBaseType())
            {
                return metadata.GetConcreteTypeByRecId(item.objectId, sessionContext);
            }
            return item.objectType;
        }
    }
}
