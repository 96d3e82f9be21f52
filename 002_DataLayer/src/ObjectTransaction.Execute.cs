/*
 * Runs a save. It starts a database transaction when needed, then repeats server-update passes
 * that pre-execute ops, process changes and collect triggered actions, running those actions until
 * nothing is pending, ten action rounds have run, or an action raises a new prompt. It then checks
 * for expired external data, applies before-save rules, runs validation and pre-commit actions,
 * and, if no errors were collected, executes every op and updates incident correlation documents.
 * Errors build up in the shared `SaveResponseErrors`. The finally block disposes the transaction
 * on failure and starts script synchronization for tables with expired dynamic data.
 */
using DataLayer.Analytics;
using DataLayer.Features;
using DataLayer.Mongo.DBScripts;
using DataLayer.Mongo.Repository;
using DataLayer.MongoRepo.DataModels;
using DataLayer.MongoRepo.Repository;
using DataLayer.MongoRepo.Utilities;
using DataLayer.MDM;
using DataLayer.MetaData.MetaDataUpdate;
using DataLayer.MetaData.SaveAndAction;
using DataLayer.Scripts;
using DataLayer.Scripts.ScriptEngine;
using DataLayer.Security;
using DataLayer.ServiceManagerDB;
using DataLayer.Transaction;
using DataLayer.Utilities;
using MetaDataDefinition.HelperObjects;
using MetaDataDefinition.Paths;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ActionArgument.ReadOnly;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.ReadOnly.Scripts;
using Newtonsoft.Json.Linq;
using ServiceManager.Cache;
using ServiceManager.DataLayer;
using ServiceManager.JsonReadWrite;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Service.Common.Contracts.Actions;
using ServiceManager.Service.Common.Contracts.APIGateway;
using ServiceManager.Shared.Compare;
using ServiceManager.Shared.Convert;
using ServiceManager.Shared.Flow;
using ServiceManager.Shared.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DataLayer
{
    /// <summary>
    /// Object transaction.
    /// </summary>
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Returns early without executing any op when external data has expired or errors were
        /// collected. Throws `PromptException` when an action raises a visible, non-attachment
        /// prompt; any other exception is rethrown after its message is written to the rule trace.
        /// </summary>
        public void Execute(SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response)
        {
            Dictionary<ITableMetaData, List<string>> dynamicFieldTables = null;
            bool errorsFound = false;
            try
            {
                List<ObjectOp> opsToProcess;

                var connection = GetConnection();
                // A new database transaction starts when this object owns the connection or the
                // connection is not already in one; otherwise the work joins the outer
                // transaction.
                if (_isOwnConnection || !connection.IsInsideTransaction())
                {
                    _transaction = connection.StartTransaction();
                }
                List<object[]> postActions = response.PostActions;
                List<TriggeredAction> triggeredActions = new List<TriggeredAction>();
                List<TriggeredAction> invokedActions = new List<TriggeredAction>();

                State = TransactionState.ServerUpdate;
                int validationCount = 0;
                bool isStateTriggered = false;
                bool isHtmlSanitizeEnabled = false;
                // Read-only rule processing runs on every pass only when the global constant's
                // value is "True", compared case-insensitively; a missing constant leaves it off.
                GlobalConstant sanitizingState = GlobalConstants.getGlobalConstantByName("EnableServerSideValidationforReadOnlyFields", SessionContext, false);
                if (sanitizingState != null && sanitizingState.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                    isHtmlSanitizeEnabled = true;
                bool isTriggerCreated;
                PromptData prompt = null;
                do
                {
                    // Each pass re-selects ops still below `ValidationState`, so ops added by
                    // triggered actions in the previous pass are picked up.
                    opsToProcess = Ops.Values.Where(o => o.State < ObjectOp.ObjectState.ValidationState).ToList();
                    foreach (var op in opsToProcess)
                    {
                        if (isHtmlSanitizeEnabled)
                            op.ProcessReadOnlyRules();
                        op.PreExecute();
                        if (op.HasObjectErrors)
                        {
                            errors.AddErrors(op.Errors);
                        }
                    }
                    ProcessChanges(errors);
                    // `CheckContainers` runs on the first pass and again on any later pass where
                    // `AssignSystemFields` reports a newly created trigger.
                    isTriggerCreated = AssignSystemFields(true, errors);
                    if (!isStateTriggered || isTriggerCreated)
                    {
                        CheckContainers();
                        isStateTriggered = true;
                    }

                    CheckTriggersAndPrepare(triggeredActions, errors, executeAction, invokedActions, connection);

                    // Debug logging for a new "Incident#" op that has a notification trigger; any
                    // failure inside is logged and swallowed so it cannot stop the save.
                    try
                    {
                        string opKeyName = Ops.Keys.FirstOrDefault(x => x.Contains("(new"));
                        if (opKeyName != null && Ops[opKeyName].Table.TableRef == "Incident#")
                        {
                            object iNumber = Ops[opKeyName].Values["IncidentNumber"].Current;
                            if (triggeredActions != null && triggeredActions.Any())
                            {
                                TriggeredAction notificationObject = triggeredActions.FirstOrDefault(x => x.ActionDef.ActionType == "Notification");
                                if (notificationObject != null)
                                {
                                    string _subscriptionId = ((NotificationActionMetaData)notificationObject.ActionDef).SubscriptionId;

                                    _logger.LogDebug(
                                                "Bug1171996-Log-1",
                                                SubSystemID.DatabaseLayer,
                                                _loggingContext,
                                                S._S(
                                                    "Incident {0} has trigger with subscription id {1} and ActionId {2}",
                                                    iNumber,
                                                    _subscriptionId,
                                                    notificationObject.ActionDef.Id)
                                    );
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(
                                             "Bug1171996-Error-Ex1",
                                             SubSystemID.DatabaseLayer,
                                             _loggingContext,
                                             "Error in Logging: " + ex.Message
                        );
                    }

                    // Actions already invoked in earlier passes are dropped, so the same trigger
                    // is not run twice.
                    triggeredActions.RemoveAll(a => invokedActions.Any(a.IsEqual));
                    // The loop ends normally only when no new actions remain and no op has changes
                    // left to process.
                    if (triggeredActions.Count == 0)
                    {
                        if (Ops.Values.All(o => o.HasChangesToProcess() == false))
                        {
                            break;
                        }
                    }

                    // The pre-increment makes the check fail on passes 1 to 10 and succeed on pass
                    // 11, so at most ten rounds of triggered actions run. Exceeding that only logs
                    // an error and moves on to the save steps.
                    if (++validationCount > 10)
                    {
                        _logger.LogError("DAT-LYR-000969", SubSystemID.DatabaseLayer,
                            _loggingContext, S._S("Exceeding maximum allowed iterations {0} in ServerUpdate state." +
                                                  " Business objects with unresolved changes: {1}.", 10,
                                string.Join(";", Ops.Values.Where(o => o.HasChangesToProcess()))));
                        break;
                    }

                    if (triggeredActions.Any())
                    {
                        TraceProcessingMessage("--Process triggered actions");
                    }

                    foreach (var action in triggeredActions)
                    {
                        // Field translations are updated for each action just before it runs.
                        CheckAndUpdateFieldTranslations(SessionContext, action, connection);
                        ExecuteTriggeredAction(errors, executeAction, response, postActions, invokedActions, action);
                    }
                    triggeredActions.Clear();

                    //if action triggers new prompt we break and return response to client right away
                    prompt = response.promptParams.FirstOrDefault(p => p.IsNewPrompt && !p.Hidden && !string.Equals(p.FieldType, "attachment", StringComparison.OrdinalIgnoreCase));
                } while (prompt == null);

                // `prompt` is non-null only when the loop ended because of a prompt; both break
                // paths leave it null from the previous pass.
                if (prompt != null)
                {
                    // The catch below skips rule-trace logging for this exception but still
                    // rethrows it.
                    throw new PromptException { PromptData = prompt };
                }

                //switch to BeforeSave state, execution of ops is not allowed anymore
                //also in that state we already know if we to going to run the update SQL or timestamp may have changed. 
                //For bi log we can skip expensive reads after this point

                dynamicFieldTables = GetExpiredExternalData(Ops.Values.ToArray(), errors);
                // When expired external data is found, the save stops before BeforeSave. The
                // finally block then starts script synchronization for those tables, and without
                // collected errors the transaction is not disposed.
                if (dynamicFieldTables != null)
                {
                    LogRuleTrace(null, null, errors.GetMessageText());
                    return;
                }

                // From here on, no further server-update passes run.
                State = TransactionState.BeforeSave;
                // Referring ops are left out of before-save rules and validation; only inserts,
                // updates and deletes are processed.
                opsToProcess = Ops.Values.Where(o => o.OpKind != ObjectTransaction.ObjectOp.Kind.Refer).ToList();

                // Purge transactions skip before-save rules entirely.
                if (!_isArchiveOp)
                {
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
                    // The employee table ref is fetched lazily, at most once per `Execute`, and
                    // only if an update op is present.
                    string employeeTableRef = null;
                    foreach (var op in opsToProcess)
                    {
                        // A delete op that is not deletable contributes its object errors.
                        if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete && !op.IsDeletable)
                        {
                            errors.AddErrors(op.Errors);
                        }

                        if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
                        {
                            // Changing a critical login id on an employee record adds an error
                            // naming the op.
                            if ((employeeTableRef ?? (employeeTableRef = IdentityStore.GetCachedEmployeeTableRef(SessionContext)))
                                == op.Table.TableRef && op.HasCriticalLoginIdUpdate)
                            {
                                errors.AddError(S._S("Changing system login name in {0} is not allowed.", op));
                            }
                        }

                        // HTML fields are processed before validation rules, and only for inserts
                        // and updates.
                        if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert || op.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
                        {
                            op.ProcessHtmlFields();
                            op.ProcessValidationRules();
                            if (op.HasFieldErrors)
                            {
                                foreach (var fieldError in op.FieldErrors)
                                {
                                    errors.AddValidationError(
                                        op.Id,
                                        op.Table.DesignerName,
                                        fieldError.Message,
                                        fieldError.Name,
                                        fieldError.ValidationRuleName,
                                        op.Table.DisplayName);
                                }
                            }
                        }
                    }

                    // Inserts and updates that appeared after the `opsToProcess` snapshot, for
                    // example from before-save rules, get before-save rules and validation here,
                    // and an error is logged for each.
                    foreach (var opProc in Ops.Values.Where(o => (o.OpKind == ObjectTransaction.ObjectOp.Kind.Insert || o.OpKind == ObjectTransaction.ObjectOp.Kind.Update)
                        && !(opsToProcess.Exists(x => x.Id == o.Id))).ToList())
                    {
                        _logger.LogError("DAT-LYR-000970", SubSystemID.DatabaseLayer, _loggingContext, $"{opProc.OpKind} {opProc} was added to transaction in validation state.");
                        opProc.ProcessBeforeSaveRules();
                        if (opProc.HasObjectErrors)
                        {
                            errors.AddErrors(opProc.Errors);
                        }
                        opProc.ProcessValidationRules();
                        if (opProc.HasFieldErrors)
                        {
                            foreach (var fieldError in opProc.FieldErrors)
                            {
                                errors.AddValidationError(
                                    opProc.Id,
                                    opProc.Table.DesignerName,
                                    fieldError.Message,
                                    fieldError.Name,
                                    fieldError.ValidationRuleName,
                                    opProc.Table.DisplayName);
                            }
                        }

                    }

                    // process ops that have links but do not have any other save ops e.g. category M2M link for knowledge document
                    // but only those that need more validation e.g. one result per relationship
                    foreach (var opLinks in Ops.Values.Where(o => o.LinkOps != null
                        && o.LinkOps.Any(x => x.OpKind == LinkOp.Kind.Link || x.OpKind == LinkOp.Kind.Unlink)
                        && !(opsToProcess.Exists(x => x.Id == o.Id))).ToList())
                    {
                            // Ops that carry only link or unlink requests and were not in the
                            // snapshot get validation rules only, without before-save rules.
                            opLinks.ProcessValidationRules();
                            if (opLinks.HasFieldErrors)
                            {
                                foreach (var fieldError in opLinks.FieldErrors)
                                {
                                    errors.AddValidationError(
                                        opLinks.Id,
                                        opLinks.Table.DesignerName,
                                        fieldError.Message,
                                        fieldError.Name,
                                        fieldError.ValidationRuleName,
                                        opLinks.Table.DisplayName);
                                }
                            }
                    }
                }

                // Debug logging of the notification subscription for a new "Incident#" op;
                // failures are logged and swallowed.
                try
                {
                    string opKeyName = Ops.Keys.FirstOrDefault(x => x.Contains("(new"));
                    if (opKeyName != null && Ops[opKeyName].Table.TableRef == "Incident#")
                    {
                        object iNumber = Ops[opKeyName].Values["IncidentNumber"].Current;
                        if (_commitActions != null && _commitActions.Any())
                        {
                            QuickActionCall notificationObject = _commitActions.FirstOrDefault(x => x.Action.ActionDef.ActionType == "Notification");
                            if (notificationObject != null)
                            {
                                string _subscriptionId = ((NotificationActionMetaData)(notificationObject.Action.ActionDef)).SubscriptionId;

                                _logger.LogDebug(
                                                                  "Bug1171996-Log-2",
                                                                  SubSystemID.DatabaseLayer,
                                                                  _loggingContext,
                                                                  S._S(
                                                                    "Incident: {0}, Subscription Id: {1}",
                                                                    iNumber,
                                                                   _subscriptionId
                                                                    )
                                    );
                            }
                            else
                            {
                                _logger.LogDebug(
                                                 "Bug1171996-Log-3",
                                                 SubSystemID.DatabaseLayer,
                                                 _loggingContext,
                                                 S._S(
                                                   "Incident: {0}, Subscription Id: {1}",
                                                   iNumber,
                                                   "NOTHING"
                                                   )
                                   );
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(
                                                  "Bug1171996-Error-Ex2",
                                                  SubSystemID.DatabaseLayer,
                                                  _loggingContext,
                                                  "Error in Logging: " + ex.Message
                    );
                }

                // Pre-commit actions run even when errors are present, because the error check
                // comes after them.
                ExecutePreCommitActions(_commitActions);

                // With any collected error, the save returns before a single op is executed, and
                // the finally block disposes.
                if (errors.HasErrors())
                {
                    LogRuleTrace(null, null, errors.GetMessageText());
                    return;
                }

                //the first time update operation mirrors Ops[x].Values to DbValues.
                Ops.Values.Where(o => o.OpKind == ObjectOp.Kind.Update).ToList().ForEach(
                    o => o.FetchDbValues(false));

                // Every op, referring ops included, is passed to `ExecuteOp` after update ops have
                // fetched their database values.
                foreach (var op in Ops.Values)
                {
                    ExecuteOp(op);
                }

                // Incident correlation documents are maintained only when executing the ops
                // produced no errors.
                if (!errors.HasErrors())
                {
                    try
                    {
                        //checking whether any incident record has been created/updated/deleted
                        // Only do if no errors found
                        if (!errorsFound && opsToProcess.Any())
                        {
                            foreach (var opType in opsToProcess)
                            {
                                if (opType.Table.TableRef.Equals("Incident#"))
                                {
                                    // check feature flag enabled
                                    var _ffObj = FeatureFlagCacheHelper.GetFeatureFlagFromCache(SessionContext.ApplicationID(), ENABLE_INCIDENTCORRELATION, SessionContext);
                                    // Correlation runs only when the cached feature flag is On and
                                    // the global constant of the same name is "True"
                                    // (case-insensitive); both must hold.
                                    var activeFFobject = GlobalConstants.getGlobalConstantByName(ENABLE_INCIDENTCORRELATION, SessionContext, false);
                                    var isActiveFF = activeFFobject != null && activeFFobject.Value.Equals("True", StringComparison.OrdinalIgnoreCase);
                                    if ((_ffObj != null && _ffObj.State == CentralConfig.Contract.UserFeatureState.On) && isActiveFF)
                                    {
                                        IncidentCorrelationRepo repo = new IncidentCorrelationRepo();
                                        // Inserts create a document, updates update it, and
                                        // deletes look up the stored document and delete it; other
                                        // op kinds do nothing.
                                        switch (opType.OpKind)
                                        {
                                            case ObjectOp.Kind.Insert:
                                                repo.CreateAndInsertDocument(opType, SessionContext);
                                                break;
                                            case ObjectOp.Kind.Update:
                                                repo.CreateAndUpdateDocument(opType, SessionContext);
                                                break;
                                            case ObjectOp.Kind.Delete:
                                                Dictionary<string, object> docToDelete = repo.GetDocumentToBeDeleted(opType, SessionContext);
                                                repo.DeleteDocument(opType, docToDelete, SessionContext);
                                                break;
                                        }
                                    }
                                }
                            }
                        }
       
                    }
                    catch (Exception ex)
                    {
                        // Correlation failures are logged and swallowed, so they never fail the
                        // save.
                        _logger.LogError("DAT-LYR",SubSystemID.SYSMAN,new LoggingContext("SystemLog"), ex, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block disposes the transaction before the
                // exception propagates.
                errorsFound = true;
                if (!(ex is PromptException))
                {
                    LogRuleTrace(null, null, ex.Message);
                }
                throw;
            }
            finally
            {
                // Disposes on an exception or collected errors; after a successful save the
                // transaction is left open for the caller.
                if (errorsFound || errors.HasErrors())
                {
                    Dispose();
                }

                if (dynamicFieldTables != null)
                {
                    //this may start a new ObjectTransaction(SessionContext), but it's not auto-closing, it must be forced using Dispose()
                    //because skipping save may be an option, we can also skip using transaction.
                    foreach (var table in dynamicFieldTables)
                    {
                        try
                        {
                            // One script synchronization is started per expired table, and each
                            // failure is logged separately so the remaining tables still run.
                            ScriptUtility.SynchronizeDataAsync(SessionContext, ScriptUtility.GetScriptId(SessionContext, table.Key.DesignerName), ScriptUtility.GetScriptArguments(table.Value), ScriptUtility.GetScriptWaitTime());
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("DAT-LYR-000971", SubSystemID.META_DATA, _loggingContext, e, S._S("Error executing script for {0}.", table.Key.DesignerName));
                        }
                    }
                }
            }
        }
    }
}
