/*
 * Runs the data-archival pass of an object transaction over its pending object operations, along
 * with the helpers that pass uses. ExecuteDataArchival first repeats change processing,
 * system-field assignment, container checks and triggered actions until nothing changes. It then
 * runs the before-save and validation rules unless the transaction is flagged as an archive
 * operation, and finally hands each operation to ExecuteOpDataArchival, which fills the caller's
 * shared concurrent collections. Failures are reported through problematicRecords, keyed by object
 * id or by text taken from error messages, instead of stopping the whole batch.
 * ExecuteTriggeredAction, CheckAndUpdateFieldTranslations and CheckContainersInternal act on the
 * same Ops dictionary that the main loop reads.
 */
using DataLayer.Extensions;
using DataLayer.InternalUtilities;
using DataLayer.MetadataServices.DataMigrationPackage.ExportPackage;
using DataLayer.Scripts;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Mindbox.Data.Linq.QueryBuilder;
using SaaS.ComponentConfigDefinition;
using ServiceManager.Logging;
using ServiceManager.MetaData;
using ServiceManager.Shared;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SubSystemIDContainer = ServiceManager.Logging.SubSystemID;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// The ref collections are filled, never replaced, so callers can share them across several
        /// transactions. requestedArchivalBO is a table id; only failures of operations on that
        /// table are recorded in problematicRecords.
        /// </summary>
        public void ExecuteDataArchival(string requestedArchivalBO, SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response, ref ConcurrentBag<Delete> deleteQueryList, ref ConcurrentBag<ObjectOp> operationList, ref ConcurrentBag<Dictionary<string, object>> parentBODDataCollection, ref ConcurrentDictionary<string,string> problematicRecords,ref ConcurrentBag<Delete> deleteAttachmentQueryList)
        {
           

            // Non-null only when expired external data stops the run early; the finally block then
            // starts the synchronisation scripts for it.
            Dictionary<ITableMetaData, List<string>> externalDataExpiredKeysCollection = null;
            var archivalFailed = false;
            try
            {
                List<ObjectOp> opsToProcess;

                var conn = this.GetConnection();
                // A new transaction is started when this object owns its connection or when the
                // connection is not already in one; otherwise the work joins the outer
                // transaction.
                if (_isOwnConnection || !conn.IsInsideTransaction())
                {
                    _transaction = conn.StartTransaction();
                }

                List<object[]> postActions = response.PostActions;

                List<TriggeredAction> handledActions = new List<TriggeredAction>();
                List<TriggeredAction> invokedActions = new List<TriggeredAction>();

                State = TransactionState.ServerUpdate;

                int loopCount = 0;
                bool containersChecked = false;
                bool checkReadOnlyRules= false;
                // Read-only rules are checked only when this global constant exists and equals
                // "True", ignoring case; a missing constant leaves the check off.
                var globalConstant = GlobalConstants.getGlobalConstantByName("EnableServerSideValidationforReadOnlyFields", SessionContext, false);
                if (globalConstant != null && globalConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                    checkReadOnlyRules = true;
                // Each pass pre-executes new operations, settles their changes, reassigns system
                // fields, rechecks containers when needed and runs newly triggered actions,
                // because any of these can add operations or changes for the next pass.
                while (true)
                {
                    // Only operations not yet pre-processed are taken, so operations added by
                    // actions in an earlier pass are picked up here and older ones are not
                    // pre-executed twice.
                    opsToProcess = Ops.Values.Where(o => o.State < ObjectOp.OpState.PreProcessed).ToList();
                    foreach (var op in opsToProcess)
                    {
                            if (checkReadOnlyRules)
                            {
                                op.ProcessReadOnlyRules();
                            }
                        op.PreExecute();
                        if (op.HasObjectErrors)
                        {
                            errors.AddErrors(op.Errors);
                        }
                    }

                    ProcessChanges(errors);

                    bool assignedHasChanges = AssignSystemFields(true, errors);

                    // Containers are checked on the first pass and again only when system-field
                    // assignment reported changes.
                    if (!containersChecked || assignedHasChanges)
                    {
                        CheckContainers();
                        containersChecked = true;
                    }

                    CheckTriggersAndPrepare(handledActions, errors, executeAction, invokedActions, conn);

                    // for loop check resolve actions that were already executed in this loop
                    handledActions.RemoveAll(a => invokedActions.Any(a.IsEqual));

                    // The loop ends only when no actions remain and no operation has changes left.
                    // Actions found to be already invoked in this run do not keep it going.
                    if (handledActions.Count == 0)
                    {
                        //no more triggered actions
                        if (Ops.Values.All(o => !o.HasChangesToProcess()))
                            break; //All processed
                    }
                    // The counter rises after each pass's trigger check. On the eleventh pass it
                    // passes 10, the run breaks before running that pass's actions, and it logs
                    // the operations still holding changes.
                    if (++loopCount > 10)
                    {
                        _logger.LogError("DAT-LYR-000969" , SubSystemIDContainer.DataLayer, this._loggingContext,
                           S._S("Exceeding maximum allowed iterations {0} in ServerUpdate state. Business objects with unresolved changes: {1}.",
                           10, string.Join(";", Ops.Values.Where(o => o.HasChangesToProcess()))),
                            null);

                        break;
                    }

                    if(handledActions.Any()) // For list is not empty
                    {
                        TraceProcessingMessage("--Process triggered actions");
                    }
                        
                    foreach (var ta in handledActions)
                    {
                        CheckAndUpdateFieldTranslations(SessionContext, ta, conn);
                        ExecuteTriggeredAction(errors, executeAction, response, postActions, invokedActions, ta);
                    }
                    handledActions.Clear();

                    // A new, visible prompt that is not an attachment prompt, usually added when a
                    // triggered action raised a prompt, ends the whole run with a PromptException
                    // so the caller can ask the user.
                    PromptData promptData = response.promptParams.FirstOrDefault(p =>
                            p.IsNewPrompt && !p.Hidden && !string.Equals(p.FieldType, "attachment", StringComparison.OrdinalIgnoreCase));
                    if (promptData != null) throw new PromptException { PromptData = promptData };
                }

                // When expired external data is found, the run returns before any rules or
                // archival; the finally block later starts the scripts for the returned tables and
                // keys.
                externalDataExpiredKeysCollection = GetExpiredExternalData(Ops.Values.ToArray(), errors);
                if (externalDataExpiredKeysCollection != null)
                {
                    LogRuleTrace(null, null,errors.GetMessageText());
                    return;
                }

                State = TransactionState.BeforeSave;
                // Reference-only operations are excluded from rules and validation; this same list
                // later tells which operations were added during validation.
                opsToProcess = Ops.Values.Where(o => o.OpKind != ObjectOp.Kind.Refer).ToList();
                if (!_isArchiveOp)
                {
                //Execute rules after the triggered actions and success for each core op.
                    foreach (var op in opsToProcess)
                    {

                        op.ProcessBeforeSaveRules();
                        if (op.HasObjectErrors)
                        {
                            errors.AddErrors(op.Errors);
                        }
                    }
                }
                State = TransactionState.Validation;

                if (!_isArchiveOp)
                {
                    // Fetched at most once, on the first update operation, and reused for the rest
                    // of the loop.
                    string employeeTableRef = null; //avoid non-necessary cache calls

                    foreach (var op in opsToProcess)
                    {
                        if (op.OpKind == ObjectOp.Kind.Delete && !op.IsDeletable)
                        {
                            errors.AddErrors(op.Errors);
                        }
                        if (op.OpKind == ObjectOp.Kind.Update)
                        {
                            // A change to the critical login id is rejected only on the employee
                            // table.
                            if (op.Table.TableRef == (employeeTableRef ?? (employeeTableRef = IdentityStore.GetCachedEmployeeTableRef(SessionContext)))
                                && op.HasCriticalLoginIdUpdate)
                            {
                                errors.AddError(S._S("Changing system login name in {0} is not allowed.", op));
                            }
                        }

                        // Only inserts and updates get HTML-field processing and validation rules,
                        // and each field error is added with the operation id and table names.
                        if (op.OpKind == ObjectOp.Kind.Insert || op.OpKind == ObjectOp.Kind.Update)
                        {
                            
                            {
                                op.ProcessHtmlFields();

                                op.ProcessValidationRules();

                                if (op.HasFieldErrors)
                                {
                                    foreach (ObjectOp.FieldError fieldError in op.FieldErrors)
                                    {
                                        errors.AddValidationError(op.Id, op.Table.DesignerName, fieldError.Message,
                                            fieldError.Name, fieldError.ValidationRuleName, op.Table.DisplayName);
                                    }
                                }
                            }
                        }
                    }

                    //Execute rules again if any new ops are added.
                    foreach (ObjectOp op in Ops.Values.Where(o =>
                                                 (o.OpKind == ObjectOp.Kind.Insert || o.OpKind == ObjectOp.Kind.Update) &&
                                                 opsToProcess.All(c => c.Id != o.Id)).ToList())
                    {
                        // Operations added while validation rules ran are logged, then given the
                        // before-save and validation rules they would otherwise miss.
                        _logger.LogError("DAT-LYR-000970" , SubSystemIDContainer.DataLayer, _loggingContext,
                            $"{op.OpKind} {op} was added to transaction in validation state.", null);
                        op.ProcessBeforeSaveRules();
                        if (op.HasObjectErrors)
                        {
                            errors.AddErrors(op.Errors);
                        }
                        op.ProcessValidationRules();

                        if (op.HasFieldErrors)
                        {
                            foreach (ObjectOp.FieldError fieldError in op.FieldErrors)
                            {
                                errors.AddValidationError(op.Id, op.Table.DesignerName, fieldError.Message,
                                    fieldError.Name, fieldError.ValidationRuleName, op.Table.DisplayName);
                            }
                        }
                    }

                    //FlrField validation applied after user tie is updated
                    foreach (ObjectOp linkOp in Ops.Values.Where(o => o.LinkOps != null &&
                                                                      o.LinkOps.Any(x => x.OpKind == DataLayer.Transaction.LinkOp.Kind.Create || x.OpKind == DataLayer.Transaction.LinkOp.Kind.Unlink) &&
                                                                      opsToProcess.All(c => c.Id != o.Id)).ToList()) //not yet processed
                    {
                        // Operations that were not in the first validation list but have link
                        // create or unlink operations are validated here, after the user ties have
                        // changed.
                        linkOp.ProcessValidationRules();

                        if (linkOp.HasFieldErrors)
                        {
                            foreach (ObjectOp.FieldError fieldError in linkOp.FieldErrors)
                            {
                                errors.AddValidationError(linkOp.Id, linkOp.Table.DesignerName, fieldError.Message,
                                    fieldError.Name, fieldError.ValidationRuleName, linkOp.Table.DisplayName);
                            }
                        }
                    }
                }

                // Pre-commit actions run before the error check, so they run even when validation
                // has failed.
                ExecutePreCommitActions(_commitActions);

                // On any error nothing is archived. Failures are recorded and the finally block
                // disposes the transaction.
                if (errors.HasErrors())
                {
                    LogRuleTrace(null, null, errors.GetMessageText());
                    if (errors.errorMessages!=null)
                    {
                        // Takes the text inside the first pair of parentheses of each message as
                        // the record key. For example, "Cannot delete (A12)" stores key "A12";
                        // TryAdd keeps the first message for a key.
                        Regex regex = new Regex(@"\(([^)]+)\)");
                        foreach (var item in errors.errorMessages)
                        {
                            Match match = regex.Match(item);
                            if (match.Success)
                            {
                                string valueInBrackets = match.Groups[1].Value;   
                                problematicRecords.TryAdd(valueInBrackets, item);
                            }
                        }      
                    }

                    // Every operation on the requested table is also marked, so each of its
                    // records reports why archival stopped.
                    foreach (var op in Ops.Values)
                    {
                        if (op.Table.Id == requestedArchivalBO)
                        {
                            problematicRecords.TryAdd(op.Id, "Error Occured in Validation, Archival terminated");
                        }                      
                    }
                    return;
                }
                // Current database values are loaded for every update operation before archival
                // starts.
                Ops.Values.Where(o => o.OpKind == ObjectOp.Kind.Update).ToList().ForEach(o => o.FetchDbValues(false));

                // Each operation is archived on its own. A failure is logged as a warning, the
                // operation is left out of operationList, and the rest still run.
                foreach (var op in Ops.Values )
                {
                    try
                    {
                        ExecuteOpDataArchival(op, ref deleteQueryList, ref deleteAttachmentQueryList, ref parentBODDataCollection);
                        operationList.Add(op);
                    }
                    catch (Exception ex)
                    { 
                        _logger.LogWarn($"Data archival of {op.OpKind} {op} failed: {ex.Message}");
                        if (op.Table.Id == requestedArchivalBO)
                        {
                            problematicRecords.TryAdd(op.Id, ex.Message);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // The flag makes the finally block dispose the transaction. The exception is
                // rethrown, and prompt exceptions skip the rule trace.
                archivalFailed = true;
                if (!(ex is PromptException))
                {
                    LogRuleTrace(null, null,ex.Message);
                }
                throw;
            }
            finally
            {
                // Disposal happens after an exception or recorded errors. A successful run, or an
                // early return without errors, keeps the transaction for the caller.
                if (archivalFailed || errors.HasErrors())
                {
                    this.Dispose();
                }

                // The externally defined default values are to be populated in the database after the save is successful.
                if (externalDataExpiredKeysCollection != null)
                {
                    // Each table gets its own script run with its expired keys, and a failing
                    // script is logged without stopping the others.
                    foreach (KeyValuePair<ITableMetaData, List<string>> keyValuePair in externalDataExpiredKeysCollection)
                    {
                        try
                        {
                            var scriptId = DataLayer.Scripts.ScriptUtility.GetScriptId(SessionContext, keyValuePair.Key.DesignerName);
                            var scriptArguments = DataLayer.Scripts.ScriptUtility.GetScriptArguments(keyValuePair.Value);
                            DataLayer.Scripts.ScriptUtility.SynchronizeDataAsync(this.SessionContext, scriptId, scriptArguments, DataLayer.Scripts.ScriptUtility.GetScriptWaitTime());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("DAT-LYR-000971" , SubSystemIDContainer.ExternalData, _loggingContext, ex,
                                S._S("Error executing script for {0}.", keyValuePair.Key.DesignerName), null);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Replaces the action definition with its translated form, but only when the session uses
        /// a non-default language pack and translations exist for the action's id. Otherwise the
        /// action is left as it was.
        /// </summary>
        private void CheckAndUpdateFieldTranslations(
                ISessionContext sessionContext,
                TriggeredAction triggeredAction,
                IConnection connection)
        {
            if (triggeredAction == null)
                return;
            if (sessionContext.IsDefaultLanguagePack())
                return;
            var objectTranslations = MetaDataTranslationTable.GetObjectTranslationItems(
                    sessionContext.LanguagePack(), "Frs_def_quick_actions",
                    new string[] { triggeredAction.ActionDef.Id}, connection);

            if (!objectTranslations.Any())
                return;

            // The result is cast with "as", so the stored definition becomes whatever this cast
            // yields for the translated value.
            triggeredAction.ActionDef = MetaDataLocalization.TranslateLocalizableValues(
                sessionContext.LanguagePack(), triggeredAction.ActionDef, objectTranslations) as QuickActionMetaData;
        }

        /// <summary>
        /// Repeats passes over operations that still report changes, because processing one
        /// operation can give changes to others. The loop stops after a pass that finds none, and
        /// object errors are collected along the way.
        /// </summary>
        internal void ProcessChanges(SaveResponseErrors errors)
        {
            int loopCount = 0;

            bool hasChanges = true;
            while (hasChanges)
            {
                hasChanges = false;
                foreach (var op in Ops.Values.Where(op => op.HasChangesToProcess()).ToList())
                {
                    hasChanges = true;            
                    op.ProcessChanges();
                    if (op.HasObjectErrors)
                    {
                        errors.AddErrors(op.Errors);
                    }
                }
                // The counter is checked after every pass, before the loop condition, so an
                // eleventh pass throws whatever it found.
                if (++loopCount > 10)
                    throw new ObjectTransactionException(S._E("Infinite loop in ObjectTransaction.ProcessChanges."));
            }
        }

        protected IEnumerable<ObjectOp> CheckObjectTransactionContainers(params ObjectOp[] referOps)
        {
            return ObjectTransactionContainerOps.CheckContainers(this, referOps);
        }

        /// <summary>
        /// Returns null when the operation has no link operations or when the first link operation
        /// has no relationship.
        /// </summary>
        protected string GetFirstLinkOpRelationshipDesignerName(ObjectOp op)
        {
            if (op.LinkOps.Any() == false)
            {
                return null;
            }

            return op.LinkOps[0].Relationship?.DesignerName;
        }

        /// <summary>
        /// Each operation returned by the container check is merged into Ops through
        /// CheckContainersInternal.
        /// </summary>
        public virtual void CheckContainers(params ObjectOp[] referOps)
        {
            foreach (ObjectOp op in CheckObjectTransactionContainers(referOps))
            {
                CheckContainersInternal(op);
            }
        }

        /// <summary>
        /// A new id is added. An existing reference-only operation is replaced by the new one,
        /// which takes over its ordinal, related ids and link operations. Any other existing
        /// operation is kept and the new one is ignored.
        /// </summary>
        protected void CheckContainersInternal(ObjectOp newOp)
        {
            if (Ops.ContainsKey(newOp.Id))
            {
                if (Ops[newOp.Id].OpKind == ObjectOp.Kind.Refer)
                {
                    newOp.Ordinal = Ops[newOp.Id].Ordinal;
                    newOp.CopyRelatedIds(Ops[newOp.Id]);
                    newOp.LinkOps.AddRange(Ops[newOp.Id].LinkOps);
                    Ops[newOp.Id] = newOp;
                }
            }
            else
            {
                Ops.Add(newOp.Id, newOp);
            }
        }

        /// <summary>
        /// Does nothing when no operation matches the id.
        /// </summary>
        public void DisableCheckContainersById(string objectId)
        {
            ObjectOp op = FindOpById(objectId, null);
            if (op != null)
            {
                op.IsCheckContainersEnabled = false;
            }
        }

        /// <summary>
        /// Runs one triggered action and records it in invokedActions only when it finishes without
        /// a prompt. The main loop uses that list to drop actions already run.
        /// </summary>
        private void ExecuteTriggeredAction(SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response, List<object[]> postActions, List<TriggeredAction> invokedActions, TriggeredAction ta)
        {
            SystemActionDef actionDef = SystemActionDef.GetRuntimeInstance(ta.ActionDef.CloneToWritable());

            // After-commit actions cannot run inside an after-commit transaction. They are logged,
            // traced when tenant tracing is on, and skipped without being marked as invoked.
            if (IsAfterCommitTransaction && actionDef.ExecutionStep == QuickActionExecutionStep.AfterCommit)
            {
                string message = "After-commit action execution is not permitted in an after-commit transaction, actions was cancelled: "
                                + actionDef.ActionDef.ActionType + " " + actionDef.ActionDef.Name;
                _logger.LogWarn(message);

                if (RuleTracer.IsTenantRuleTraceEnabled())
                {
                    RuleTracer.AddItem(RuleTracer.Indentation + message + "<br>");
                }
                return;
            }
            executeAction.Prepare(this, ta.ObjectId, actionDef, null);
            actionDef.ObjectOpKey = ta.ObjectId;

            // Proxy actions get the action id, object id and primary object type as form
            // parameters.
            if (actionDef is IProxyAction)
            {
                actionDef.SetActionParams(new FormActionParams() { actionId = ta.ActionDef.Id, objectId = ta.ObjectId, masterObjectType = _primaryObjectType });
            }

            if (actionDef is ITriggerEventConsumer triggerAble)
            {
                triggerAble.TriggerEvent = ta.TriggerEvent;
            }

            string otherObjectType = null;
            // The other object's table ref is passed only when that object is present in this
            // transaction.
            if (ta.OtherObjectId != null && Ops.ContainsKey(ta.OtherObjectId))
            {
                otherObjectType = Ops[ta.OtherObjectId].Table.TableRef;
            }
            this.Trace(ta);
            this.RuleTracer.Increment();
            try
            {
                // Without another object, a resolver that resolves nothing is used; otherwise
                // fields are read from that object's operation in this transaction.
                IFieldResolver resolver = ta.OtherObjectId == null ? NullFieldResolver.Instance : new ObjectTransactionFieldResolver(this, ta.OtherObjectId);
                ExecuteQuickAction(false, ta.ObjectId, actionDef, response, postActions,
                    new SystemActionDef.RelatedObjectContext(otherObjectType, resolver), null, null);
                actionDef.PostAction(errors, postActions, this.SessionContext, true);
                invokedActions.Add(ta);
            }
            catch (PromptException prmptEx)
            {
                // A prompt does not stop the run here. Its data goes on the response, which the
                // main loop checks after running its actions.
                response.AddPromptRequiredData(prmptEx.PromptData);
                TracePromptData(Ops[ta.ObjectId], prmptEx.PromptData.FieldName);
            }
            finally
            {
                // Runs in finally so the trace indentation stays balanced even when the action
                // throws.
                this.RuleTracer.Decrement();
            }
        }
    }
}
