/*
 * Carries out insert, update and delete of typed metadata definitions by mapping the generic type
 * argument to a MetadataType and dispatching to a per-type handler. Most handlers are
 * Meta.Writable calls and some are dedicated controllers. The overloads that take a connection run
 * DoOperation directly and let exceptions escape. The overloads without one open their own
 * Connection, catch any failure and return it as TransactionalResult entries. During a patch run,
 * the session's patch schema state wraps each operation in DdlController tracking, and the state
 * that tracking returns is written back to the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Reflection;
using System.Reflection.Emit;
using SaaS.WebUI.Services;
using SaaS.StandardizedMetadata;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.BusinessObjectSchemaDDLLib;
using HEAT.ValidationList.Models.Revisions.R1;
using SaaS.Shared.MetaDataDefinitionEx.Revisions.R1.GridDefinitionEx;
using static SaaS.WebUI.RequestDispatch;
using DataLayer.Revisions.R1;
using SaaS.BusinessRules;
using SaaS.ComponentConfig.Shared.Rx;

using MetaR1 = MetaDataDefinition.Revisions.R1;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using SaaS.WebUI.AdminUI.Controllers;
using HEAT.ValidationList;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.AdminUI.Controllers.Webhooks;
using SaaS.ComponentConfigDefinition;
using SaaS.Shared;
using System.Web.Http;
using SaaS.WebUI.Controllers;
using SaaS.ComponentConfig.Services.BusinessRuleComponentService;
using SaaS.WebUI.Models;
using SaaS.ScriptBuilder;
using Microsoft.Data.SqlClient;

namespace DataLayer
{
    /// <summary>
    /// Test the hypothesis that all metadata/mad CRUD ops should go through here.
    /// 
    /// This one implements the simplest logic for each.  Notice the ISessionContext.
    /// </summary>
    public class TypedMetadataUpdate : ITypedMetadataUpdate
    {
        /// <summary>
        /// Shared instance. The class has no instance fields, so callers sharing it share only the
        /// static dispatch logic.
        /// </summary>
        public static readonly ITypedMetadataUpdate Instance = new TypedMetadataUpdate();

        /// <summary>
        /// Selects which of the three dispatch branches DoOperation takes. The public Insert,
        /// Update and Delete methods each pass a fixed value.
        /// </summary>
        private enum Operation
        {
            Insert,
            Update,
            Delete
        }

        /// <summary>
        /// Central dispatcher: for the chosen operation it casts definition to the concrete type
        /// the metadata type expects and calls the matching store or controller. Delete receives
        /// only id, with definition null, while Insert and Update receive only definition, with id
        /// null. A metadata type with no case in the selected branch does nothing and raises no
        /// exception. A definition of the wrong runtime type throws from the cast, which the
        /// wrapper methods then report.
        /// </summary>
        private static void DoOperation(Operation operation, MetadataType metadataType, string id, object definition, ISessionContext sessionContext, IConnection connection)
        {
            switch (operation)
            {
                case Operation.Delete:
                    switch (metadataType)
                    {
                        case MetadataType.MetadataFile:
                            // Most delete cases remove the stored record by id through
                            // Meta.Writable with the caller's session and connection. The other
                            // cases add checks or use a dedicated controller.
                            Meta.Writable.Delete<MetaR1.TableMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.BusinessRule:
                            Meta.Writable.Delete<MetaR1.RuleMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.BusinessRuleOverride:
                            Meta.Writable.Delete<MetaR1.RuleOverrideMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.Form:
                            Meta.Writable.Delete<MetaR1.FormMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.Grid:
                            Meta.Writable.Delete<MetaR1.GridMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.Layout:
                            Meta.Writable.Delete<MetaR1.LayoutMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.QuickAction:
                            // The script action is removed through the controller first. A
                            // non-empty returned string is its error text, and throwing here
                            // leaves the QuickActionMetaData record in place when that step fails.
                            var deleteScriptAction = QuickActionsController.ScriptActionMetaDataDelete(id, sessionContext);
                            if (!string.IsNullOrEmpty(deleteScriptAction))
                            {
                                throw new Exception(S._S("Deleting ScriptActionMetaData {0} encountered error: {1}", id, deleteScriptAction));
                            }
                            else
                            {
                                Meta.Writable.Delete<MetaR1.QuickActionMetaData>(id, sessionContext, connection);
                            }
                            break;

                        case MetadataType.Search:
                            Meta.Writable.Delete<MetaR1.SearchMetaData>(id, sessionContext, connection);
                            break;

                        case MetadataType.SearchEx:
                            // SearchEx ids are Guids, so new Guid(id) throws FormatException for
                            // an id not in a Guid format before anything is deleted.
                            SearchController.DeleteSearch(new Guid(id), sessionContext, connection);
                            break;

                        case MetadataType.UserConfigBusinessRule:
                            // Deletion of user-configured rules goes through BusinessRule rather
                            // than Meta.Writable, with null passed as the third argument.
                            BusinessRule.DeleteBusinessRuleWithAudit(sessionContext, id, null, connection);
                            break;

                        case MetadataType.ValidationList:
                            // Any message the list controller reports through this callback
                            // becomes a MetadataValidationException, which stops the case before
                            // the stored ValidationListDefinition is deleted.
                            SCValidationListController.Delete(id, sessionContext, exceptionMessage =>
                            {
                                throw new MetadataValidationException(exceptionMessage);
                            });
                            Meta.Writable.Delete<MetaR1.ValidationListDefinition>(id, sessionContext, connection);
                            break;
                        // Counters and sequence numbers share one handler in each of the three
                        // branches. Delete and insert go through CounterController, while update
                        // uses PatchUpdate on CounterMetaData.
                        case MetadataType.Counter:
                        case MetadataType.SequenceNumber:
                            CounterController.DeleteCounter(sessionContext, id, connection);
                            break;
                        case MetadataType.ViewPart:
                            // The stored view part is read first, through the read-only registry
                            // with a null connection, because the delete call needs its ViewRef as
                            // well as the id.
                            var viewPart = Meta.Readonly.Get<MetaR1.ViewPartMetaData>(id, sessionContext, null);
                            MaterializedViewDesignController.DeleteViewPart(sessionContext, viewPart.ViewRef, id, connection);
                            break;
                        case MetadataType.Calendar:
                            Meta.Writable.Delete<MetaR1.CalendarMetaData>(id, sessionContext, connection);
                            break;
                        case MetadataType.GanttChart:
                            Meta.Writable.Delete<MetaR1.GanttChartMetaData>(id, sessionContext, connection);
                            break;
                        case MetadataType.BusinessRight:
                            Meta.Writable.Delete<MetaR1.PermissionMetaData>(id, sessionContext, connection);
                            break;
                        case MetadataType.Webhook:
                            Meta.Writable.Delete<MetaR1.WebhookMetaData>(id, sessionContext, connection);
                            break;
                    }
                    break;

                case Operation.Update:
                    switch (metadataType)
                    {
                        case MetadataType.MetadataFile:
                            // Most update cases hand the cast definition to PatchUpdate with the
                            // same session and connection. The cases that differ run a validation
                            // or uniqueness check before the write, or use a controller.
                            Meta.Writable.PatchUpdate<MetaR1.TableMetaData>((MetaR1.TableMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.BusinessRule:
                            Meta.Writable.PatchUpdate<MetaR1.RuleMetaData>((MetaR1.RuleMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.BusinessRuleOverride:
                            Meta.Writable.PatchUpdate<MetaR1.RuleOverrideMetaData>((MetaR1.RuleOverrideMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Form:
                            // Form and grid definitions are validated before the write, both here
                            // and in the insert branch, so the validation call comes before
                            // anything is stored.
                            DesignerController.ValidateFormChanges((MetaR1.FormMetaData)definition, sessionContext);
                            Meta.Writable.PatchUpdate<MetaR1.FormMetaData>((MetaR1.FormMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Grid:
                            MetadataUtils.ValidateGridDefinition(sessionContext, (MetaR1.GridMetaData)definition);
                            Meta.Writable.PatchUpdate<MetaR1.GridMetaData>((MetaR1.GridMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Layout:
                            Meta.Writable.PatchUpdate<MetaR1.LayoutMetaData>((MetaR1.LayoutMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.QuickAction:
                            MetaR1.QuickActionMetaData quickActionType = (MetaR1.QuickActionMetaData)definition;
                            // Script actions are a subtype of quick actions. They go through the
                            // controller first, which receives the object by ref and may replace
                            // it, and the object it leaves behind is the one stored.
                            if (quickActionType is MetaR1.ScriptActionMetaData)
                            {
                                var scriptActionMetaData = (MetaR1.ScriptActionMetaData)definition;
                                // false marks this as an update; the insert branch passes true for
                                // the same call.
                                String updateScriptAction = QuickActionsController.ScriptActionMetaDataInsertUpdate(ref scriptActionMetaData, false, sessionContext);
                                if (!string.IsNullOrEmpty(updateScriptAction))
                                {
                                    throw new Exception(S._S("Updating ScriptActionMetaData {0} encountered error: {1}", quickActionType.Name, updateScriptAction));
                                }
                                else
                                {
                                    Meta.Writable.PatchUpdate<MetaR1.ScriptActionMetaData>(scriptActionMetaData, sessionContext, connection);
                                }
                            }
                            else
                            {
                                Meta.Writable.PatchUpdate<MetaR1.QuickActionMetaData>((MetaR1.QuickActionMetaData)definition, sessionContext, connection);
                            }
                            break;

                        case MetadataType.Search:
                            MetaR1.SearchMetaData searchObj = (MetaR1.SearchMetaData)definition;
                            // On update, the name may already exist as long as it belongs to the
                            // search being updated. Example: updating id A named "Open" passes
                            // when the lookup returns A, but throws with MetaDataExists when it
                            // returns B. Guid.Empty means no search has that name.
                            Guid existingSearchId = SearchController.GetSearchId(searchObj.ObjectId, searchObj.Name, sessionContext, connection);
                            // SearchMetaData.Id is a string, so it is compared with the string
                            // form of the found Guid.
                            if (existingSearchId != Guid.Empty && searchObj.Id != existingSearchId.ToString())
                            {
                                var ex_search = new Exception(S._S("Search with the same name {0} already exist for {1}.", searchObj.Name, searchObj.ObjectId));
                                // The code attached here is read back by the wrappers only when
                                // the failure goes through the patch or warning path. There it
                                // becomes the result's TransactionalCode instead of a composed
                                // message.
                                ex_search.SetTransactionalCode(TransactionalCode.MetaDataExists);
                                throw ex_search;
                            }
                            Meta.Writable.PatchUpdate<MetaR1.SearchMetaData>((MetaR1.SearchMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.SearchEx:
                            SearchDefinition searchDefinition = (SearchDefinition)definition;
                            Guid existing_SearchId = SearchController.GetSearchId(searchDefinition.ObjectId, searchDefinition.Name, sessionContext, connection);
                            // Same rule as the Search case, but SearchDefinition.Id is a Guid, so
                            // the ids compare directly.
                            if (existing_SearchId != Guid.Empty && searchDefinition.Id != existing_SearchId)
                            {
                                var ex_search = new Exception(S._S("Search with the same name {0} already exist for {1}.", searchDefinition.Name, searchDefinition.ObjectId));
                                ex_search.SetTransactionalCode(TransactionalCode.MetaDataExists);
                                throw ex_search;
                            }
                            // The session's login id is passed as the acting user. SaveSearch in
                            // the insert branch takes the same argument list.
                            SearchController.UpdateSearch((SearchDefinition)definition, sessionContext.LoginID(), sessionContext, true, connection);
                            break;

                        case MetadataType.UserConfigBusinessRule:
                            BusinessRule.UpdateUserBusinessRule(sessionContext, (BusinessRuleDef)definition, connection);
                            break;

                        case MetadataType.ValidationList:
                            Meta.Writable.PatchUpdate<MetaR1.ValidationListDefinition>((MetaR1.ValidationListDefinition)definition, sessionContext, connection);
                            break;

                        case MetadataType.Counter:
                        case MetadataType.SequenceNumber:
                            Meta.Writable.PatchUpdate<MetaR1.CounterMetaData>((MetaR1.CounterMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.ViewPart:
                            Meta.Writable.PatchUpdate<MetaR1.ViewPartMetaData>((MetaR1.ViewPartMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.Calendar:
                            Meta.Writable.PatchUpdate<MetaR1.CalendarMetaData>((MetaR1.CalendarMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.GanttChart:
                            Meta.Writable.PatchUpdate<MetaR1.GanttChartMetaData>((MetaR1.GanttChartMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.BusinessRight:
                            Meta.Writable.PatchUpdate<MetaR1.PermissionMetaData>((MetaR1.PermissionMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.Webhook:
                            var webhookDefinition = (MetaR1.WebhookMetaData)definition;
                            // Webhook definitions pass the validator before PatchUpdate. It runs
                            // the add validation on update as well, so inserts and updates meet
                            // the same rules.
                            ValidateWebhookPackageUpdate(webhookDefinition, sessionContext, connection, Meta.Readonly);
                            Meta.Writable.PatchUpdate<MetaR1.WebhookMetaData>(webhookDefinition, sessionContext, connection);
                            break;
                    }
                    break;

                case Operation.Insert:
                    switch (metadataType)
                    {
                        case MetadataType.MetadataFile:
                            Meta.Writable.Insert<MetaR1.TableMetaData>((MetaR1.TableMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.BusinessRule:
                            MetaR1.RuleMetaData rule = (MetaR1.RuleMetaData)definition;
                            // If a rule with the same Id is already stored, the insert is skipped
                            // without error. Inserting one rule twice stores it once and reports
                            // nothing.
                            if (Meta.Writable.Get<MetaR1.RuleMetaData>(rule.Id, sessionContext, connection) == null)
                            {
                                Meta.Writable.Insert<MetaR1.RuleMetaData>((MetaR1.RuleMetaData)definition, sessionContext, connection);
                            }
                            break;

                        case MetadataType.BusinessRuleOverride:
                            Meta.Writable.Insert<MetaR1.RuleOverrideMetaData>((MetaR1.RuleOverrideMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Form:
                            DesignerController.ValidateFormChanges((MetaR1.FormMetaData)definition, sessionContext);
                            Meta.Writable.Insert<MetaR1.FormMetaData>((MetaR1.FormMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Grid:
                            MetaR1.GridMetaData grid = (MetaR1.GridMetaData)definition;
                            MetaR1.GridMetaData existGrid = Meta.Writable.Get<MetaR1.GridMetaData>(grid.Id, sessionContext, connection);
                            // If the stored grid with this Id has a TableRef starting with
                            // "Audit_", it is not re-inserted. The break leaves the switch before
                            // validation and insert, and no error is raised.
                            if (existGrid != null && existGrid.TableRef.StartsWith("Audit_"))
                            {
                                break;
                            }
                            MetadataUtils.ValidateGridDefinition(sessionContext, (MetaR1.GridMetaData)definition);
                            Meta.Writable.Insert<MetaR1.GridMetaData>((MetaR1.GridMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Layout:
                            Meta.Writable.Insert<MetaR1.LayoutMetaData>((MetaR1.LayoutMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.QuickAction:
                            MetaR1.QuickActionMetaData quickActionInsertType = (MetaR1.QuickActionMetaData)definition;

                            // A true result means the name is already taken. That throws with the
                            // MetaDataExists code before anything is written.
                            if (QuickActionsController.CheckActionNameUniqueness(quickActionInsertType, sessionContext, connection))
                            {
                                var ex2 = new Exception(S._S("There is already an action existed with the same name {0}.", quickActionInsertType.Name));
                                ex2.SetTransactionalCode(TransactionalCode.MetaDataExists);
                                throw ex2;
                            }
                            else if (quickActionInsertType is MetaR1.ScriptActionMetaData)
                            {
                                var scriptActionMetaData = (MetaR1.ScriptActionMetaData)definition;
                                // true marks this as an insert. An empty or null returned string
                                // means the controller step succeeded.
                                String insertScriptAction = QuickActionsController.ScriptActionMetaDataInsertUpdate(ref scriptActionMetaData, true, sessionContext);
                                if (!string.IsNullOrEmpty(insertScriptAction))
                                {
                                    throw new Exception(S._S("Inserting ScriptActionMetaData {0} encountered error: {1}", quickActionInsertType.Name, insertScriptAction));
                                }
                                else
                                {
                                    Meta.Writable.Insert<MetaR1.ScriptActionMetaData>(scriptActionMetaData, sessionContext, connection);
                                }
                            }
                            else
                            {
                                Meta.Writable.Insert<MetaR1.QuickActionMetaData>(quickActionInsertType, sessionContext, connection);
                            }
                            break;

                        case MetadataType.Search:
                            MetaR1.SearchMetaData searchObj = (MetaR1.SearchMetaData)definition;
                            // Insert rejects any existing search with the same name on the same
                            // object. Update, by contrast, allows the match when it is the
                            // search's own id.
                            if (SearchController.GetSearchId(searchObj.ObjectId, searchObj.Name, sessionContext, connection) != Guid.Empty)
                            {
                                var ex_search = new Exception(S._S("Search with the same name {0} already exist for {1}.", searchObj.Name, searchObj.ObjectId));
                                ex_search.SetTransactionalCode(TransactionalCode.MetaDataExists);
                                throw ex_search;
                            }
                            Meta.Writable.Insert<MetaR1.SearchMetaData>((MetaR1.SearchMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.SearchEx:
                            SearchDefinition searchDefinition = (SearchDefinition)definition;
                            if (SearchController.GetSearchId(searchDefinition.ObjectId, searchDefinition.Name, sessionContext, connection) != Guid.Empty)
                            {
                                var ex_search = new Exception(S._S("Search with the same name {0} already exist for {1}.", searchDefinition.Name, searchDefinition.ObjectId));
                                ex_search.SetTransactionalCode(TransactionalCode.MetaDataExists);
                                throw ex_search;
                            }
                            SearchController.SaveSearch((SearchDefinition)definition, sessionContext.LoginID(), sessionContext, true, connection);
                            break;

                        case MetadataType.UserConfigBusinessRule:
                            BusinessRule.InsertUserBusinessRule(sessionContext, (BusinessRuleDef)definition, connection);
                            break;

                        case MetadataType.ValidationList:
                            Meta.Writable.Insert<MetaR1.ValidationListDefinition>((MetaR1.ValidationListDefinition)definition, sessionContext, connection);
                            break;

                        case MetadataType.Counter:
                        case MetadataType.SequenceNumber:
                            // Counter and sequence number inserts go through CounterController
                            // rather than Meta.Writable.
                            CounterController.InsertCounterDefinition(sessionContext, (MetaR1.CounterMetaData)definition, connection);
                            break;

                        case MetadataType.ViewPart:
                            // The view part is saved through MaterializedViewDesignController
                            // under its own ViewRef rather than through Meta.Writable.
                            var viewPart = definition as MetaR1.ViewPartMetaData;
                            MaterializedViewDesignController.SaveViewPart(sessionContext, viewPart.ViewRef, null, viewPart, connection);
                            break;

                        case MetadataType.Calendar:
                            Meta.Writable.Insert<MetaR1.CalendarMetaData>((MetaR1.CalendarMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.GanttChart:
                            Meta.Writable.Insert<MetaR1.GanttChartMetaData>((MetaR1.GanttChartMetaData)definition, sessionContext, connection);
                            break;
                        case MetadataType.BusinessRight:
                            Meta.Writable.Insert<MetaR1.PermissionMetaData>((MetaR1.PermissionMetaData)definition, sessionContext, connection);
                            break;

                        case MetadataType.Webhook:
                            var webhookDefinition = (MetaR1.WebhookMetaData)definition;
                            // Same validation as the update branch, run before the insert, using
                            // the read-only registry to look up the referenced quick action.
                            ValidateWebhookPackageUpdate(webhookDefinition, sessionContext, connection, Meta.Readonly);
                            Meta.Writable.Insert<MetaR1.WebhookMetaData>(webhookDefinition, sessionContext, connection);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps a webhook definition onto the request model the webhook validator takes. It then
        /// runs the validator's add checks against the quick action named by QuickAction_Valid,
        /// fetched from the given registry with the given connection. Nothing is returned, so
        /// failures surface only as whatever the validator throws. Both webhook branches of
        /// DoOperation call it with Meta.Readonly as the registry.
        /// </summary>
        public static void ValidateWebhookPackageUpdate(MetaR1.WebhookMetaData definition, ISessionContext sessionContext, IConnection connection, IMetaDataRegistry registry)
        {
            var model = new WebhookRequestModel
            {
                Id = definition.Id,
                Description = definition.Description,
                EndpointExtension = definition.EndpointExtension,
                IsDisabled = definition.IsDisabled,
                Name = definition.Name,
                QuickActionId = definition.QuickAction_Valid
            };

            // A new validator is built per call from the registry, session and connection passed
            // in.
            IWebhooksValidator validator = new WebhooksValidator(registry, sessionContext, connection);
            validator.ValidateAdd(model, registry.Get<MetaR1.QuickActionMetaData>(model.QuickActionId, sessionContext, connection));
        }

        /// <summary>
        /// Runs one insert on its own connection and reports the outcome as a list instead of
        /// throwing. The list is empty on success, holds one TransactionalResult for a reported
        /// failure, and is also empty when a failure is dropped by the missing-table rule.
        /// Exceptions from the operation are not rethrown. Update and Delete follow the same shape.
        /// </summary>
        public IEnumerable<TransactionalResult> Insert<T>(T definition, ISessionContext sessionContext)
        {
            List<TransactionalResult> transactionalResults = new List<TransactionalResult>();
            // Reads the patch schema state held in the session. isPatchExecution tells whether
            // this call is part of a patch run and so needs DDL tracking.
            object state = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out bool isPatchExecution);

            using (var connection = new Connection(sessionContext))
            {
                bool success = false;

                try
                {
                    if (isPatchExecution)
                    {
                        // Tracking starts before the operation so that schema changes it makes are
                        // recorded against the patch state.
                        DdlController.BeginTracking(connection, state);
                    }

                    Insert<T>(definition, sessionContext, connection);
                    // Set only after the operation returns, so EndTracking learns whether it
                    // failed.
                    success = true;
                }
                catch (Exception ex)
                {
                    // The metadata type is derived again from typeof(T) here, for the skip check
                    // and the error text.
                    var metadataType = MetadataTypeExtensions.ToMetadataType(typeof(T));
                    // A message starting with "Warning:" is treated as a warning; every other
                    // failure is an error. Example: "Warning: column missing" gives
                    // TransactionalWarning.
                    string transactionalResult = (ex.Message.StartsWith("Warning:")) ? TransactionalResult.TransactionalWarning : TransactionalResult.TransactionalError;

                    // Patch runs and warnings are reported with the raw message or the attached
                    // code. Other errors outside a patch get a composed message with the exception
                    // wrapped.
                    if (isPatchExecution || transactionalResult == TransactionalResult.TransactionalWarning)
                    {
                        // The failure is dropped, with no result added, only when three things all
                        // hold. It is a patch run, the type is one IsSkipErrorMetadataType lists,
                        // and it is a SQL 208 error for a table the patch base schema contains.
                        if (!(isPatchExecution && IsSkipErrorMetadataType(metadataType) && IsTableNotExistsButRefInPatchSqlSchemaObject(ex, state)))
                        {
                            // Reads the code attached through SetTransactionalCode. A null or
                            // unknown code fails TryParse and falls to the composed message.
                            string tcode = TransactionalResult.GetTransactionalCode(ex);
                            TransactionalCode tCodeValue;

                            if (Enum.TryParse(tcode, out tCodeValue))
                            {
                                transactionalResults.Add(new TransactionalResult(
                                    transactionalResult,
                                    ex.Message,
                                    tCodeValue));
                            }
                            else
                            {
                                // Example: a failed Grid insert with Id G1 gives "Inserting Grid
                                // (G1) - <message>". getId supplies "NA" when no id can be read.
                                var exceptionMessage = "Inserting " + metadataType.ToString() + " (" + getId(metadataType, definition) + ") - " + ex.Message;
                                transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                            }
                        }
                    }
                    else
                    {
                        // The original exception becomes the inner exception so its details stay
                        // attached, while the outer message names the operation, type and object.
                        var exceptionMessage = new Exception(GetTransactionalResultMessage("Inserting", metadataType, ex, definition), ex);
                        transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                    }
                }
                finally
                {
                    if (isPatchExecution)
                    {
                        // Runs whether or not the operation succeeded. The state returned by
                        // EndTracking replaces the session's stored state, so the next call in the
                        // same patch run starts from it.
                        state = DdlController.EndTracking(connection, success);
                        ((ISessionContextEx)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, state, true);
                    }
                }
            }

            return transactionalResults;
        }

        /// <summary>
        /// The handler is chosen from typeof(T), not from the runtime type of definition, so the
        /// static type at the call site decides the case. Exceptions propagate to the caller, and
        /// there is no tracking or result list.
        /// </summary>
        public void Insert<T>(T definition, ISessionContext sessionContext, IConnection connection)
        {
            DoOperation(Operation.Insert, MetadataTypeExtensions.ToMetadataType(typeof(T)), null, definition, sessionContext, connection);
        }

        /// <summary>
        /// Same flow as the Insert wrapper: own connection, optional DDL tracking, and failures
        /// turned into results whose text begins with "Updating".
        /// </summary>
        public IEnumerable<TransactionalResult> Update<T>(T definition, ISessionContext sessionContext)
        {
            List<TransactionalResult> transactionalResults = new List<TransactionalResult>();
            object state = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out bool isPatchExecution);

            using (var connection = new Connection(sessionContext))
            {
                bool success = false;

                try
                {
                    if (isPatchExecution)
                    {
                        DdlController.BeginTracking(connection, state);
                    }

                    Update<T>((T)definition, sessionContext, connection);
                    success = true;
                }
                catch (Exception ex)
                {
                    var metadataType = MetadataTypeExtensions.ToMetadataType(typeof(T));
                    string transactionalResult = (ex.Message.StartsWith("Warning:")) ? TransactionalResult.TransactionalWarning : TransactionalResult.TransactionalError;
                    // Same split as in Insert: patch runs and warnings keep the raw message or
                    // code, and other errors get a composed, wrapping message.
                    if (isPatchExecution || transactionalResult == TransactionalResult.TransactionalWarning)
                    {
                        // Same drop rule as Insert, for missing-table errors on the listed types
                        // during a patch run.
                        if (!(isPatchExecution && IsSkipErrorMetadataType(metadataType) && IsTableNotExistsButRefInPatchSqlSchemaObject(ex, state)))
                        {
                            string tcode = TransactionalResult.GetTransactionalCode(ex);
                            TransactionalCode tCodeValue;
                            if (Enum.TryParse(tcode, out tCodeValue))
                            {
                                transactionalResults.Add(new TransactionalResult(
                                    transactionalResult,
                                    ex.Message,
                                    tCodeValue));
                            }
                            else
                            {
                                // Example: a failed Form update with Id F1 gives "Updating Form
                                // (F1) - <message>".
                                var exceptionMessage = "Updating " + metadataType.ToString() + " (" + getId(metadataType, definition) + ") - " + ex.Message;
                                transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                            }
                        }
                    }
                    else
                    {
                        // Outside a patch, the error is wrapped with a message built from the
                        // definition's name and business object, or its id.
                        var exceptionMessage = new Exception(GetTransactionalResultMessage("Updating", metadataType, ex, definition), ex);
                        transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                    }
                }
                finally
                {
                    if (isPatchExecution)
                    {
                        // The updated tracking state is stored back in the session whether or not
                        // the update succeeded.
                        state = DdlController.EndTracking(connection, success);
                        ((ISessionContextEx)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, state, true);
                    }
                }
            }

            return transactionalResults;
        }

        /// <summary>
        /// Same dispatch as Insert with Operation.Update. The id argument is null, so handlers read
        /// identity from the definition.
        /// </summary>
        public void Update<T>(T definition, ISessionContext sessionContext, IConnection connection)
        {
            DoOperation(Operation.Update, MetadataTypeExtensions.ToMetadataType(typeof(T)), null, definition, sessionContext, connection);
        }

        /// <summary>
        /// Delete wrapper: only an id is known, so every message for a failure uses that id instead
        /// of reading a definition.
        /// </summary>
        public IEnumerable<TransactionalResult> Delete<T>(string id, ISessionContext sessionContext)
        {
            List<TransactionalResult> transactionalResults = new List<TransactionalResult>();
            object state = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out bool isPatchExecution);

            using (var connection = new Connection(sessionContext))
            {
                bool success = false;

                try
                {
                    if (isPatchExecution)
                    {
                        DdlController.BeginTracking(connection, state);
                    }

                    Delete<T>(id, sessionContext, connection);
                    success = true;
                }
                catch (Exception ex)
                {
                    var metadataType = MetadataTypeExtensions.ToMetadataType(typeof(T));
                    string transactionalResult = (ex.Message.StartsWith("Warning:")) ? TransactionalResult.TransactionalWarning : TransactionalResult.TransactionalError;

                    if (isPatchExecution || transactionalResult == TransactionalResult.TransactionalWarning)
                    {
                        if (!(isPatchExecution && IsSkipErrorMetadataType(metadataType) && IsTableNotExistsButRefInPatchSqlSchemaObject(ex, state)))
                        {
                            string tcode = TransactionalResult.GetTransactionalCode(ex);
                            TransactionalCode tCodeValue;
                            if (Enum.TryParse(tcode, out tCodeValue))
                            {
                                transactionalResults.Add(new TransactionalResult(
                                    transactionalResult,
                                    ex.Message,
                                    tCodeValue));
                            }
                            else
                            {
                                // Example: deleting Form F1 gives "Deleting Form ( F1) -
                                // <message>", built directly from the id argument.
                                var exceptionMessage = "Deleting " + metadataType.ToString() + " ( " + id + ") - " + ex.Message;
                                transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                            }
                        }
                    }
                    else
                    {
                        // Passes null as definition and the id as deleteId, so the message takes
                        // the form "Deleting <type> (<id>), <message>".
                        var exceptionMessage = new Exception(GetTransactionalResultMessage("Deleting", metadataType, ex, null, id), ex);
                        transactionalResults.Add(new TransactionalResult(transactionalResult, exceptionMessage));
                    }
                }
                finally
                {
                    if (isPatchExecution)
                    {
                        // Tracking state is saved back to the session after a delete, as after
                        // insert and update.
                        state = DdlController.EndTracking(connection, success);
                        ((ISessionContextEx)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, state, true);
                    }
                }
            }

            return transactionalResults;
        }

        /// <summary>
        /// Passes null as definition. Each delete handler works from id alone and loads the stored
        /// record itself where it needs more, as for view parts.
        /// </summary>
        public void Delete<T>(string id, ISessionContext sessionContext, IConnection connection)
        {
            DoOperation(Operation.Delete, MetadataTypeExtensions.ToMetadataType(typeof(T)), id, null, sessionContext, connection);
        }

        /// <summary>
        /// Returns the label used in error messages. User business rules and SearchEx definitions
        /// are identified by Name, anything implementing IReadOnlyMetaData by its Id, and
        /// everything else by "NA", including a null definition of another type.
        /// </summary>
        private static string getId(MetadataType metadataType, object definition)
        {
            switch (metadataType)
            {
                case MetadataType.UserConfigBusinessRule:
                    return ((BusinessRuleDef)definition).Name;

                case MetadataType.SearchEx:
                    return ((SearchDefinition)definition).Name;
            }

            if (definition is MetaR1.IReadOnlyMetaData)
            {
                return ((MetaR1.IReadOnlyMetaData)definition).Id;
            }
            return "NA";
        }

        /// <summary>
        /// Get base schema
        /// </summary>
        /// <param name="patchSqlSchemaObjectState"></param>
        private static MSSQLServer.Schema GetBaseSchema(object patchSqlSchemaObjectState)
        {
            // A null state gives null. A non-null state is cast to MSSQLServer.Schema, and its
            // base schema is where the missing-table check looks.
            var baseSchema = (patchSqlSchemaObjectState != null)
                ? ((MSSQLServer.Schema)patchSqlSchemaObjectState)?.GetBaseSchema()
                : null;

            return baseSchema;
        }

        /// <summary>
        /// Get invalid table name from exception message
        /// </summary>
        /// <param name="errorMessage">Exception message</param>
        private static string GetInvalidTableName(string errorMessage)
        {
            // Returns empty unless the message starts with the SQL Server invalid-object prefix.
            string tableName = string.Empty;

            if (!string.IsNullOrEmpty(errorMessage))
            {
                // Invalid object name 'undefined.ZTestUpdateFailure'.
                string invalidObject = "Invalid object name";
                if (errorMessage.StartsWith(invalidObject))
                {
                    // For the sample message above: removing the prefix and quotes, trimming, and
                    // cutting the trailing period gives "undefined.ZTestUpdateFailure". The next
                    // line keeps only the text after the last dot, "ZTestUpdateFailure". A name
                    // with no dot is kept whole, since LastIndexOf returns -1 and the substring
                    // starts at 0.
                    tableName = errorMessage.Replace(invalidObject, "").Replace("'", "").Trim().TrimEnd('.');
                    tableName = tableName.Substring(tableName.LastIndexOf('.') + 1).Trim();
                }
            }

            return tableName;
        }

        /// <summary>
        /// Returns true only when every check passes. The exception must be exactly a
        /// SaaSDbException, not a subclass, whose inner exception is exactly a SqlException
        /// numbered 208. A table name must also be read from its message, and the patch's base
        /// schema must report that table as existing. The wrappers use a true result to drop such
        /// errors for the types IsSkipErrorMetadataType lists.
        /// </summary>
        public static bool IsTableNotExistsButRefInPatchSqlSchemaObject(Exception ex, object patchSqlSchemaObjectState)
        {
            var isTableNotExists = false;

            // Error code 208 - Invalid object name 'schema.tablename'.
            if (ex.GetType() == typeof(SaaSDbException) && ex.InnerException != null && ex.InnerException.GetType() == typeof(SqlException))
            {
                var sqlException = (SqlException)ex.InnerException;
                if (sqlException.Number == 208)
                {
                    string tableName = GetInvalidTableName(sqlException.Message);
                    if (!string.IsNullOrEmpty(tableName))
                    {
                        var baseSchema = GetBaseSchema(patchSqlSchemaObjectState);
                        isTableNotExists = (baseSchema != null)
                            ? baseSchema.TableExists(tableName, true)
                            : false;
                    }
                }
            }

            return isTableNotExists;
        }

        /// <summary>
        /// The list is rebuilt on every call. Only GridEx, Search and SearchEx failures can be
        /// dropped by the missing-table rule.
        /// </summary>
        public static bool IsSkipErrorMetadataType(MetadataType metadataType)
        {
            var listOfSkipErrorMetadataType = new List<MetadataType>()
            {
                MetadataType.GridEx,
                MetadataType.Search,
                MetadataType.SearchEx
            };

            return listOfSkipErrorMetadataType.Contains(metadataType);
        }

        /// <summary>
        /// Get metadata object name and businessobject name.
        /// </summary>
        /// <param name="metadataType"></param>
        /// <param name="definition"></param>
        /// <param name="name"></param>
        /// <param name="boName"></param>
        private static void GetMetadataObjectNameAndBusinessObjectName(MetadataType metadataType, object definition, out string name, out string boName)
        {
            // Both outputs start empty and stay empty for a null definition.
            name = string.Empty;
            boName = string.Empty;

            if (definition != null)
            {
                try
                {
                    // Each known type is cast and read directly. Search and SearchEx both expect
                    // SearchMetaData, and any cast or read failure in this switch drops to the
                    // reflection fallback in the catch.
                    switch (metadataType)
                    {
                        case MetadataType.MetadataFile:
                            var tableMetaData = (MetaR1.TableMetaData)definition;
                            name = tableMetaData.TableName;
                            boName = tableMetaData.TableRef;
                            break;

                        case MetadataType.Form:
                            var formMetaData = (MetaR1.FormMetaData)definition;
                            name = formMetaData.Name;
                            boName = formMetaData.TableRef;
                            break;

                        case MetadataType.Grid:
                            var gridMetaData = (MetaR1.GridMetaData)definition;
                            name = gridMetaData.Name;
                            boName = gridMetaData.TableRef;
                            break;

                        case MetadataType.Layout:
                            var layoutMetaData = (MetaR1.LayoutMetaData)definition;
                            name = layoutMetaData.Name;
                            boName = layoutMetaData.TableRef;
                            break;

                        case MetadataType.QuickAction:
                            var quickActionMetaData = (MetaR1.QuickActionMetaData)definition;
                            name = quickActionMetaData.Name;
                            boName = quickActionMetaData.TableRef;
                            break;

                        case MetadataType.Search:
                        case MetadataType.SearchEx:
                            MetaR1.SearchMetaData searchMetaData = (MetaR1.SearchMetaData)definition;
                            name = searchMetaData.Name;
                            boName = searchMetaData.ObjectId;
                            break;

                        case MetadataType.UserConfigBusinessRule:
                            var businessRuleDef = (BusinessRuleDef)definition;
                            name = businessRuleDef.Name;
                            boName = businessRuleDef.TableRef;
                            break;

                        case MetadataType.ValidationList:
                            var validationListDefinition = (MetaR1.ValidationListDefinition)definition;
                            name = validationListDefinition.Name;
                            boName = validationListDefinition.TableRef;
                            break;

                        case MetadataType.ViewPart:
                            var viewPartMetaData = (MetaR1.ViewPartMetaData)definition;
                            name = viewPartMetaData.Name;
                            boName = viewPartMetaData.TableRef;
                            break;

                        case MetadataType.Calendar:
                            var calendarMetaData = (MetaR1.CalendarMetaData)definition;
                            name = calendarMetaData.DisplayName;
                            boName = calendarMetaData.TableRef;
                            break;

                        case MetadataType.GanttChart:
                            var ganttChartMetaData = (MetaR1.GanttChartMetaData)definition;
                            name = ganttChartMetaData.DisplayName;
                            boName = ganttChartMetaData.TableRef;
                            break;

                        default:
                            // Reflection fallback for other types. Single needs exactly one
                            // property named Name or DisplayName and exactly one named TableRef or
                            // ObjectId, so a type with neither, or with both, throws
                            // InvalidOperationException.
                            var propInfo = definition?.GetType()?.GetProperties();
                            name = propInfo?.Single(p => p.Name == "Name" || p.Name == "DisplayName")?.GetValue(definition, null) as string;
                            boName = propInfo?.Single(p => p.Name == "TableRef" || p.Name == "ObjectId")?.GetValue(definition, null) as string;
                            break;
                    }
                }
                catch (Exception)
                {
                    // Same reflection as the default case. If it throws here, the exception leaves
                    // this method, and GetTransactionalResultMessage catches it and blanks both
                    // values.
                    var propInfo = definition?.GetType()?.GetProperties();
                    name = propInfo?.Single(p => p.Name == "Name" || p.Name == "DisplayName")?.GetValue(definition, null) as string;
                    boName = propInfo?.Single(p => p.Name == "TableRef" || p.Name == "ObjectId")?.GetValue(definition, null) as string;
                }

                // Normalizes the business object reference: trim, drop one trailing '#', then turn
                // each remaining '#' into '.'. Example: " Task#Sub# " becomes "Task#Sub", then
                // "Task.Sub". A null boName makes EndsWith throw, which the caller catches.
                boName = boName?.Trim();
                if (boName.EndsWith("#"))
                {
                    boName = boName.Substring(0, boName.Length - 1);
                }
                boName = boName.Replace("#", ".");
            }
        }

        /// <summary>
        /// Builds the error text for non-patch errors and returns empty for an unknown opType or a
        /// null exception. For insert and update it prefers "{op} {type} ({name} in {bo}),
        /// {message}", as in "Inserting Grid (Open Items in Task), Timeout". For deletes, or when
        /// the name or business object is missing, it uses "{op} {type} ({id}), {message}" with the
        /// id from getId or deleteId.
        /// </summary>
        private static string GetTransactionalResultMessage(string opType, MetadataType metadataType, Exception ex, object definition, string deleteId = null)
        {
            string exceptionMessage = string.Empty;
            if ((new List<string>() { "Inserting", "Updating", "Deleting" }).Contains(opType) && ex != null)
            {
                if (opType != "Deleting" && definition != null)
                {
                    string name = string.Empty;
                    string boName = string.Empty;

                    try
                    {
                        // Any failure in the lookup is swallowed and both values blanked, so the
                        // message falls back to the id form rather than throwing while another
                        // error is being reported.
                        GetMetadataObjectNameAndBusinessObjectName(metadataType, definition, out name, out boName);
                    }
                    catch (Exception)
                    {
                        name = string.Empty;
                        boName = string.Empty;
                    }

                    // Both the name and the business object must be non-empty; with only one, the
                    // id form below is used.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(boName))
                    {
                        exceptionMessage = string.Format("{0} {1} ({2} in {3}), {4}", opType, metadataType, name, boName, ex.Message);
                    }
                }

                if (string.IsNullOrEmpty(exceptionMessage))
                {
                    // For deletes the id comes from the deleteId argument, since no definition is
                    // passed on that path.
                    var id = (opType != "Deleting") ? getId(metadataType, definition) : deleteId;
                    exceptionMessage = string.Format("{0} {1} ({2}), {3}", opType, metadataType, id, ex.Message);
                }
            }
            return exceptionMessage;
        }
    }
}
