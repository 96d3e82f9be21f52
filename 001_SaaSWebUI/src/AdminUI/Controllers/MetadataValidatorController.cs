using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Standardized;
using static SaaS.WebUI.SingleTaskController;
using SaaS.WebUI.MyApp;
using SaaS.WebUI.DSM.DataContracts;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.DSM.UtilCtrl;
using SaaS.WebUI.MyApp.DataProvider;
using DataLayer;
using ServiceManager.Logging;
using SaaS.WebUI.AppDesigner;
using SaaS.WebUI.DSM.AppProvider;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using ServiceManager.Data.DataTypes;
using System.Data;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {
        public const string RUNNING_AUTOFIX = "RA";
        /// <summary>
        /// Tenant lock key held by a metadata validator run; here it is only probed, so an auto fix
        /// cannot start while a validation run is in progress.
        /// </summary>
        public const string RUN_METATDATA_VALIDATOR = "RMV";

        /// <summary>
        /// Fixes a metadata validation based on the messageType by updating the metadata.
        /// </summary>
        public void FixMetadataValidation(string messageType, ISessionContextEx sessionContext)
        {
            // Assigned before the thread starts and captured by its lambda, so the background fix
            // works on the batch that was checked here.
            string batchId;
            SingleTaskLock singleTaskLockAutoFix;

            try
            {
                // Enum.IsDefined with a string matches enum member names exactly, so a differently
                // cased or unknown name is rejected before any lock is touched.
                if (!Enum.IsDefined(typeof(MessageEnum), messageType))
                {
                    throw new MetadataValidationException(S._E("An unrecognized auto fix."));
                }

                //Check if runmetadatavalidator is running
                SingleTaskLock mvlockAutoFix = null;
                // Set only when probing the validator key throws, so the finally block below does
                // not throw a second, misleading "already running" error over the real one.
                bool mvlockCheckFailed = false;
                try
                {
                    //Do not wait, fail immediately if some other thread is currently busy with the same Key value
                    mvlockAutoFix = SingleTaskController.TenantLockKey(RUN_METATDATA_VALIDATOR, sessionContext);
                }
                catch
                {
                    mvlockCheckFailed = true;
                    throw new MetadataValidationException(S._E("An error occured while checking metadata validation run status."));
                }
                finally
                {
                    // Getting the key back means no validator run holds it; it is released at once
                    // because this step only probes. A null result with no exception is treated as
                    // the key being held by a running validation.
                    if (mvlockAutoFix != null)
                    {
                        //Release synclock
                        SingleTaskController.TenantReleaseKey(mvlockAutoFix, sessionContext);
                    }
                    else if (!mvlockCheckFailed)
                    {
                        throw new MetadataValidationException(S._E("The metadata validator is already running."));
                    }
                }

                // Throws if there is no validation batch or it is more than a day old, so a fix is
                // never applied to stale findings.
                batchId = GetMetadataValidationBatch(sessionContext).BatchId;
                // A false status blocks a second fix on the same batch; the user must rerun
                // validation to get fresh findings first.
                if (!GetAutoFixStatus(batchId, sessionContext))
                {
                    throw new MetadataValidationException(S._E("Auto fix has been run against current metadata validation. Run Metadata Validation again."));
                }

                // Checking and taking the auto-fix key happens inside this monitor, so two
                // requests that share the sync object cannot both see the key as free.
                lock (GetSyncObject("Fix", sessionContext))
                {
                    singleTaskLockAutoFix = null;
                    try
                    {
                        //Do not wait, fail immediately if some other thread is currently busy with the same Key value
                        singleTaskLockAutoFix = SingleTaskController.TenantLockKey(RUNNING_AUTOFIX, sessionContext);
                    }
                    catch
                    {
                        throw new MetadataValidationException(S._E("Unable to check auto fix status."));
                    }

                    // As with the validator probe, a null key means another auto fix already holds
                    // it.
                    if (singleTaskLockAutoFix == null)
                    {
                        throw new MetadataValidationException(S._E("The auto fix is already running."));
                    }

                    // The fix runs on its own thread and this method returns at once, so callers
                    // get no result or error from the fix itself; outcomes reach only the log and
                    // the fix status.
                    new System.Threading.Thread(() =>
                    {
                        bool fixStarted = false;
                        try
                        {
                            // Tags the session with the change-log source and a new transaction
                            // id, so metadata changes made by the fix are logged as one
                            // transaction attributed to the validator.
                            sessionContext.SetAdditionalData(ChangeLogger.Source, ChangeLogger.MetadataValidator, true);
                            Int32 txCount = ChangeLogger.GetNextChangeLogTxId(sessionContext);
                            sessionContext.SetAdditionalData(ChangeLogger.TxId, txCount, true);

                            fixStarted = true;
                            (new MetadataValidatorController()).FixMetadataValidationInternal(batchId.ToString(), messageType, sessionContext, singleTaskLockAutoFix);
                        }
                        catch (Exception ex)
                        {
                            // Only a failure during session setup reaches this release; the
                            // internal method logs and handles its own errors, so after fixStarted
                            // there is nothing to release here.
                            if (!fixStarted)
                            {
                                try
                                {
                                    _logAccess.LogWarn(SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), ex, "Error starting Metadata validation fix :" + ex);
                                    SingleTaskController.TenantReleaseKey(singleTaskLockAutoFix, sessionContext);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            //otherwise ignore. We already logged it
                        }
                    }).Start();
                }
            }
            catch (Exception ex)
            {
                // Validation errors raised above already carry a user-facing message and pass
                // through unchanged; any other exception is wrapped with its message.
                if (ex is MetadataValidationException)
                {
                    throw;
                }

                throw new MetadataValidationException(S._E("An error occurred while running an auto fix. Error:{0}.", ex.Message));
            }
        }

        /// <summary>
        /// Fixes a metadata validation based on the messageType by updating the metadata.
        /// <param name="batchLinkRecId">Batch document's Id.</param>
        ///  <param name="messageType">Validation Type</param>
        /// <param name="sessionContext">Session context.</param>
        /// </summary>
        private void FixMetadataValidationInternal(string batchLinkRecId, string messageType, ISessionContextEx sessionContext, SingleTaskLock singleTaskLock)
        {
            // Stays null for the fix routines that return no error list, so the error logging
            // below is skipped for them.
            ErrorElement[] errors = null;
            try
            {
                // Records the message type as running, so GetMetadataAutoFixes flags it as Running
                // until the finally block clears it.
                SetRunningAutofixCache(messageType, sessionContext);
                UpdateMetadataValidatorFixStatus(batchLinkRecId, ValidatorFixStateEnum.Running, sessionContext);

                var validatorDatas = GetMetadataRunLog(batchLinkRecId, messageType, sessionContext);
                // With no rows there is nothing to fix; the early return still runs the finally
                // block, which resets status, stamps the last-run date and releases the key.
                if (validatorDatas.Length == 0)
                {
                    var message = string.Format("No data available to fix Metdata Validations for {0}", messageType);
                    _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message);

                    return;
                }
                // Case-insensitive ordering by TableRef puts rows for the same table next to each
                // other before they are handed to a fix routine.
                Array.Sort(validatorDatas, (x, y) => string.Compare(x.TableRef, y.TableRef, true));

                var firstItem = validatorDatas[0];
                var staticLogMsg = string.Format("fixing {0} Metdata Validations for {1} -> {2} -> {3} -> {4}",
                    validatorDatas.Length,
                    firstItem.BatchMode,
                    firstItem.MetadataType,
                    firstItem.MetadataSubType,
                    firstItem.MessageType);
                _logAccess.LogInfo("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), "Begin " + staticLogMsg);

                switch ((MessageEnum)Enum.Parse(typeof(MessageEnum), messageType))
                {
                    case MessageEnum.RedundantForm:
                        DeleteUnusedForms(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.RedundantLayout:
                        DeleteUnusedGrids(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.ActionRuleExpressionHasDataTypeError:
                    case MessageEnum.RuleHasDataTypeError:
                        errors = FixFieldDataTypeErros(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.FieldHasDatabaseTypeMismatch:
                    case MessageEnum.FieldHasDatabaseSizeMismatch:
                        errors = FixFieldLength(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.DbColNullableMismatch:
                        errors = FixFieldNullable(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingIndex:
                        errors = CreateIndex(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.IndexMetadataMissing:
                        errors = AddIndexToMetadata(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingUniqueConstraint:
                        errors = CreateUniqueConstraint(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingClusteredIndex:
                        errors = CreatePrimaryKey(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingFullTextIndex:
                        errors = CreateFullTextIndex(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.EmptyExpressionTree:
                        AddEmptyExpressionTree(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.GroupObjectFieldNotFound:
                        errors = FixGroupObjectFields(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.LayoutChildTabNotFound:
                        errors = FixLayoutChildTabs(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.FieldHasRdbmsSizeMismatch:
                        errors = FixValidatedFieldLength(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.ActionRelevantFieldDatatypeMismatch:
                        errors = FixValidatedFieldType(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingUniqueFieldConstraintOn1To1Relationship:
                        errors = CreateUniqueFieldFor1to1Relationship(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.MissingUniqueFieldIndex:
                        errors = CreateIndexForUniqueField(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.ConcreteObjectDatabaseSchemaNotFollowed:
                        errors = RemoveRedundantRecIdForConcreteObject(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.GroupObjectMCTFieldsNotFound:
                        errors = FixMCTObjectFields(validatorDatas, sessionContext);
                        break;
                    case MessageEnum.ExpressionsSizeLimit:
                        errors = SimplifyExpressions(validatorDatas, sessionContext);
                        break;
                    // Message types without a fix routine do nothing, yet still get a last-run
                    // date stamped in the finally block.
                    default:
                        break;
                };

                // Fix routines collect their failures rather than throwing, so each one is logged
                // with the message type prefix.
                if (errors != null)
                {
                    foreach (var error in errors)
                    {
                        _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), messageType + " " + error.Error);
                    }
                }

                _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), "End " + staticLogMsg);
            }
            catch (Exception ex)
            {
                _logAccess.LogWarn(SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), ex, "Error fixing Metadata validations :" + ex);
            }
            finally
            {
                // The nested try/finally ensures the tenant key is released even if resetting
                // status, stamping the date or clearing the cache throws; otherwise later auto
                // fixes would be blocked.
                try
                {
                    UpdateMetadataValidatorFixStatus(batchLinkRecId, ValidatorFixStateEnum.NotRunning, sessionContext);
                    UpdateAutoFixLastRunDate(messageType, sessionContext);
                    ClearRunningAutofixCache(sessionContext);
                }
                finally
                {
                    SingleTaskController.TenantReleaseKey(singleTaskLock, sessionContext);
                }
            }
        }

        /// <summary>
        /// Builds the category tree shown to users: auto fixes grouped by category, categories
        /// ordered by Name and fixes within each by DisplayName, with Running set only on the fix
        /// whose name equals the running one ordinally. The query is deferred, so it runs when the
        /// caller enumerates it, while the running fix name was read at call time.
        /// </summary>
        public static IEnumerable<AutoFixCategory> GetMetadataAutoFixes(ISessionContext sessionContext)
        {
            var runningAutoFix = GetRunningAutofix(sessionContext);
            var result = GetAutoFixes(sessionContext);
            var autoFixCategories = GetAutoFixCategories(sessionContext);
            return result
                .GroupBy(g => g.Category)
                .Select(g =>
                {
                    // First throws if a category of an auto fix has no matching entry in the
                    // category list; because the query is deferred, that exception appears while
                    // the result is enumerated.
                    var autoFixCategory = autoFixCategories.First(ac => ac.Name == g.Key.ToString());
                    return new AutoFixCategory()
                    {
                        Name = autoFixCategory.Name,
                        DisplayName = autoFixCategory.DisplayName,
                        Description = autoFixCategory.Description,
                        AutoFixes = g.Select(a =>
                            new AutoFix()
                            {
                                Name = a.Name,
                                DisplayName = a.DisplayName,
                                Description = a.Description,
                                Category = a.Category,
                                LastRunDate = a.LastRunDate,
                                Running = !String.IsNullOrWhiteSpace(runningAutoFix) && String.Equals(a.Name, runningAutoFix, StringComparison.Ordinal)
                            }
                            ).OrderBy(a => a.DisplayName)
                    };
                }).
                OrderBy(c => c.Name);
        }

        /// <summary>
        /// Returns the most recent validation run, but only if it exists and is no more than one
        /// day old.
        /// </summary>
        private static ValidatorRun GetMetadataValidationBatch(ISessionContext sessionContext)
        {
            ValidatorRun batchDeprecated = GetMostRecentMetadataValidationBatch(sessionContext);
            if (batchDeprecated == null)
            {
                throw new MetadataValidationException(S._E("The validation run is not found."));
            }
            // Age is measured against DateTime.UtcNow, so LastRunDate is treated as UTC; for
            // example a run 25 hours old gives TotalDays of about 1.04 and is rejected, while one
            // exactly 24 hours old gives 1.0 and passes.
            if ((DateTime.UtcNow - batchDeprecated.LastRunDate).TotalDays > 1)
            {
                throw new MetadataValidationException(S._E("The validation run is outdated."));
            }
            return batchDeprecated;
        }

        /// <summary>
        /// Deletes each form named by a row's TableIdValue; a failed row is logged with its batch
        /// mode, type, subtype, message type and id, and the loop goes on with the next row.
        /// </summary>
        private void DeleteUnusedForms(ValidatorData[] validatorDatas, ISessionContextEx sessionContext)
        {
            foreach (var validatorData in validatorDatas)
            {
                try
                {
                    var message = string.Format("Autofix: Deleting unused form '{0}'", validatorData.TableIdValue);
                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message);
                    AppDesignCtrl.DeleteForm(validatorData.TableIdValue, sessionContext);
                }
                catch (System.Exception err)
                {
                    var message = string.Format("Error occured in Metdata Validation fix for {0} -> {1} -> {2} -> {3} -> {4}",
                        validatorData.BatchMode,
                        validatorData.MetadataType,
                        validatorData.MetadataSubType,
                        validatorData.MessageType,
                        validatorData.TableIdValue);
                    _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message + ", Error :" + err);
                    continue;
                }
            }
        }

        /// <summary>
        /// Deletes each grid named by a row's TableIdValue, following the same log-and-continue
        /// pattern as DeleteUnusedForms.
        /// </summary>
        private void DeleteUnusedGrids(ValidatorData[] validatorDatas, ISessionContextEx sessionContext)
        {
            foreach (var validatorData in validatorDatas)
            {
                try
                {
                    var message = string.Format("Autofix: Deleting unused grid '{0}'", validatorData.TableIdValue);
                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message);
                    AppDesignCtrl.DeleteGrid(validatorData.TableIdValue, sessionContext);
                }
                catch (System.Exception err)
                {
                    var message = string.Format("Error occured in Metdata Validation fix for {0} -> {1} -> {2} -> {3} -> {4}",
                        validatorData.BatchMode,
                        validatorData.MetadataType,
                        validatorData.MetadataSubType,
                        validatorData.MessageType,
                        validatorData.TableIdValue);
                    _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message + ", Error :" + err);
                    continue;
                }
            }
        }

        /// <summary>
        /// Replaces a missing expression with an empty ExpressionMetaData that carries only a
        /// descriptive name, either in a rule override or in a default rule selector, then writes
        /// the metadata back. Rows whose type or subtype does not parse, or whose type is neither
        /// Rule nor RuleSelector, are skipped without logging.
        /// </summary>
        private void AddEmptyExpressionTree(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            foreach (var validatorData in validatorDatas)
            {
                try
                {
                    MetaDataTypeEnum metadataType;
                    // Both parses ignore case; a value that does not parse skips the row silently
                    // instead of logging an error.
                    if (!Enum.TryParse(validatorData.MetadataType, true, out metadataType))
                    {
                        continue;
                    }

                    MetadataSubTypeEnum metadataSubType;
                    if (!Enum.TryParse(validatorData.MetadataSubType, true, out metadataSubType))
                    {
                        continue;
                    }

                    // For Rule rows only Default, ReadOnly and Required are handled; any other
                    // subtype still reaches the Update below with nothing changed.
                    if (metadataType == MetaDataTypeEnum.Rule)
                    {
                        // TableIdValue is expected as a comma-separated pair whose second part is
                        // the override key; a value without a comma throws
                        // IndexOutOfRangeException, which the per-row catch logs.
                        var ruleRefKey = validatorData.TableIdValue.Split(',');
                        var transientRuleOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, validatorData.TableRef, ruleRefKey[1], sessionContext);

                        // Trailing '#' characters are dropped from the table name used in
                        // expression names, for example "Incident#" becomes "Incident".
                        var objectName = transientRuleOverride.TableRef.EndsWith("#") ? transientRuleOverride.TableRef.TrimEnd('#') : transientRuleOverride.TableRef;
                        if (metadataSubType == MetadataSubTypeEnum.Default)
                        {
                            foreach (var ele in transientRuleOverride.DefaultValues.Where(w => w.Name == validatorData.JsonIdValue))
                            {
                                ele.Expression = new ExpressionMetaData
                                {
                                    Name = $"Initialization Rule for {objectName}.{validatorData.JsonIdValue} ({transientRuleOverride.OverrideKey})"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.ReadOnly)
                        {
                            // Read-only and required expressions are keyed by field name; the
                            // expression is replaced only when the field already has an entry, so
                            // no new entries are added.
                            if (transientRuleOverride.ReadOnly.ContainsKey(validatorData.JsonIdValue))
                            {
                                transientRuleOverride.ReadOnly[validatorData.JsonIdValue] = new ExpressionMetaData
                                {
                                    Name = $"Read-only Rule for {objectName}.{validatorData.JsonIdValue} ({transientRuleOverride.OverrideKey})"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.Required)
                        {
                            if (transientRuleOverride.Required.ContainsKey(validatorData.JsonIdValue))
                            {
                                transientRuleOverride.Required[validatorData.JsonIdValue] = new ExpressionMetaData
                                {
                                    Name = $"Required Rule for {objectName}.{validatorData.JsonIdValue} ({transientRuleOverride.OverrideKey})"
                                };
                            }
                        }

                        // The override is written back after the subtype branch whether or not any
                        // entry matched.
                        var message = $"Autofix:Updating Rules Override for tableRef '{validatorData.TableRef}'";
                        _logAccess.LogInfo("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message);
                        // Writes through Meta.Writable, the same source the override was read
                        // from, so the change is stored rather than only altered in memory.
                        Meta.Writable.Update(transientRuleOverride, sessionContext);
                    }
                    else if (metadataType == MetaDataTypeEnum.RuleSelector)
                    {
                        // Rule selector rows use TableRef alone as the key, and the generated
                        // names end in "(Default)", for example "Required Rule for Incident.Status
                        // (Default)".
                        var ruleSelector = Meta.Writable.Get<RuleMetaData>(validatorData.TableRef, sessionContext);
                        var objectName = ruleSelector.TableRef.EndsWith("#") ? ruleSelector.TableRef.TrimEnd('#') : ruleSelector.TableRef;

                        if (metadataSubType == MetadataSubTypeEnum.ReadOnly)
                        {
                            if (ruleSelector.ReadOnlyExpressions.ContainsKey(validatorData.JsonIdValue))
                            {
                                ruleSelector.ReadOnlyExpressions[validatorData.JsonIdValue] = new ExpressionMetaData
                                {
                                    Name = $"Read-Only Rule for {objectName}.{validatorData.JsonIdValue} (Default)"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.Required)
                        {
                            if (ruleSelector.RequiredExpressions.ContainsKey(validatorData.JsonIdValue))
                            {
                                ruleSelector.RequiredExpressions[validatorData.JsonIdValue] = new ExpressionMetaData
                                {
                                    Name = $"Required Rule for {objectName}.{validatorData.JsonIdValue} (Default)"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.BeforeSave)
                        {
                            foreach (var ele in ruleSelector.BeforeSaveValues.Where(w => w.Name == validatorData.JsonIdValue))
                            {
                                ele.Expression = new ExpressionMetaData
                                {
                                    Name = $"Before-save Rule for {objectName}.{validatorData.JsonIdValue} (Default)"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.Editing)
                        {
                            // AutoFill is nested by field: each outer entry whose inner map
                            // contains the reported field gets a new AutoFillExpression, named
                            // after the outer key, for example "Editing Rule for Incident.Priority
                            // on update of Status".
                            foreach (var eachObjFields in ruleSelector.AutoFill.Where(w => w.Value.ContainsKey(validatorData.JsonIdValue)))
                            {
                                eachObjFields.Value[validatorData.JsonIdValue].AutoFillExpression = new ExpressionMetaData
                                {
                                    Name = $"Editing Rule for {objectName}.{eachObjFields.Key} on update of {validatorData.JsonIdValue}"
                                };
                            }
                        }
                        else if (metadataSubType == MetadataSubTypeEnum.Default)
                        {
                            foreach (var ele in ruleSelector.DefaultValues.Where(w => w.Name == validatorData.JsonIdValue))
                            {
                                ele.Expression = new ExpressionMetaData
                                {
                                    Name = $"Initialization Rule for {objectName}.{validatorData.JsonIdValue} (Default)"
                                };
                            }
                        }

                        var message = $"Autofix:Updating Rules for tableRef '{validatorData.TableRef}'";
                        _logAccess.LogInfo("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), message);
                        Meta.Writable.Update(ruleSelector, sessionContext);
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is logged with its identifying values and the exception, and
                    // the loop goes on with the next row.
                    var message = string.Format("Error occured in Metdata Validation fix for {0} -> {1} -> {2} -> {3} -> {4}",
                        validatorData.BatchMode,
                        validatorData.MetadataType,
                        validatorData.MetadataSubType,
                        validatorData.MessageType,
                        validatorData.TableIdValue);
                    _logAccess.LogWarn("MetaDataValidator", SubSystemID.CalculatedRuleUpdater, LoggingContext.FromSessionContext(sessionContext), ex, message + ", Error :" + ex);
                }
            }
        }
    }
}
