/*
 * Applies table-definition changes to the database in a fixed order: deletions, new definitions,
 * new audit definitions, then updates. The two overloads that take concrete definitions open one
 * Connection per definition. When the change logger reports tracking enabled, they wrap each
 * definition in DdlController.BeginTracking and EndTracking, pass each returned state into the
 * next BeginTracking, and save the last state into the session. One overload works through
 * BoMetadataController; the other works through CompositeTable and adds rule-table handling and
 * field filtering on updates. The obsolete overload converts read-only definitions, passes them
 * all to DBMaintain.FullSyncMetaData in one call, and throws if errors come back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Shared.Collections.Extensions;

namespace DataLayer;

public static class SchemaSynchronizationHelper
{

    /// <summary>
    /// Create metadata definition instance for synchronization method arguments
    /// </summary>
    /// <param name="sessionContext">Create the metadata synchronization arguments with the given context</param>
    private static DataLayer.DbMaintenance.DBMaintain.SyncMetaDataParam BuildParams(
        ISessionContext sessionContext) => new()
        {
            //by default ignore all table changes that are not deleted. This is meant to purely run the user's changed delta
            ThrowExceptionOnAnyError = false,
            ThrowExceptionOnAnyWarning = false,
            UpdateMetadata = false,
            UpdateAuditMetadata = false,
            SessionContext = sessionContext
        };

    /// <summary>
    /// Converts a read-only definition to the concrete R1 type by serializing it to JSON and
    /// reading it back, which yields a separate object graph; the `as` cast returns null if
    /// deserialization produces some other type.
    /// </summary>
    private static MetaDataDefinition.Revisions.R1.TableMetaData Legacy2R1(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData legacy)
    {
        //Super cheap copy
        var buf = JsonReadWrite.JsonObject.ObjectToJson(legacy);
        return JsonReadWrite.JsonObject.JsonToObject(typeof(MetaDataDefinition.Revisions.R1.TableMetaData), buf)
            as MetaDataDefinition.Revisions.R1.TableMetaData;
    }

    /// <summary>
    /// Each definition gets its own Connection, and failures are collected into one DDLResult
    /// rather than thrown, so one bad definition does not stop the rest; an exception from a
    /// definition's work is recorded by its message only.
    /// </summary>
    public static SaaS.WebUI.AdminUI.Controllers.DDLResult ApplySchemaChangesNewImplementation(
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> insertedDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> insertedAuditDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> deletedDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> updatedDefinitions, 
        ISessionContext sessionContext)
    {
        // Ok is set to true up front and is not assigned again in this method.
        var ddlResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult { Ok = true };
        var enabled = false;
        // The tracking state is carried across the whole batch; enabled comes back through the out
        // parameter and gates every BeginTracking, every EndTracking and the final save, so when
        // it is false nothing is tracked.
        object patchSqlSchemaObjectState = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out enabled);
        foreach (var deletedDefinition in deletedDefinitions)
        {
            // The using declaration disposes this connection at the end of each iteration, so each
            // definition's work and its tracking are tied to their own connection.
            using var connection = new Connection(sessionContext);
            if (enabled)
            {
                // In this loop tracking begins outside the try, so an exception from BeginTracking
                // is not caught here and leaves the method.
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            try
            {
                var success = SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl.DeleteObject(deletedDefinition.TableRef, sessionContext, ddlResult, connection);
                // The boolean returned by DeleteObject decides whether the tracked change ends as
                // successful, and the returned state replaces the shared state for the next
                // definition.
                if (enabled) { patchSqlSchemaObjectState = DdlController.EndTracking(connection, success); }
            }
            catch (Exception e)
            {
                ddlResult.AddError(e.Message);
                // An exception counts as a failure, so the tracked change ends with false and the
                // exception message is kept in the result.
                if (enabled) { patchSqlSchemaObjectState = DdlController.EndTracking(connection, false); }
            }
        }
        //creates 
        foreach (var insertedDefinition in insertedDefinitions)
        {
            using var connection = new Connection(sessionContext);
            // Error count before this definition; the finally block compares against it, so 3
            // errors before and 3 after ends tracking as successful, while 4 after ends it as
            // failed.
            var errorCount = ddlResult.Errors.Count();

            try
            {
                if (enabled)
                {
                    DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
                }

                // Looks up an already deployed definition with the same TableRef on this
                // connection; a match means the insert would collide.
                var x = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(insertedDefinition.TableRef, sessionContext, connection);
                if (x is not null)
                {
                    ddlResult.AddError($"Error: Inserting business object {insertedDefinition.TableRef} already exists", default(SaaS.StandardizedMetadata.TransactionalCode));
                    // continue still runs the finally block, which ends tracking using the
                    // error-count comparison.
                    continue;
                }
                // CreateBo writes into its own result, and the errors, warnings and transaction
                // results are merged into the batch result afterwards.
                var tmpResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
                SaaS.WebUI.AdminUI.Controllers.BoMetadataController boMetadataController = new(sessionContext, connection, false);
                boMetadataController.CreateBo(insertedDefinition, new Dictionary<string, string>(),
                            DateTime.UtcNow, tmpResult);
                ddlResult.AddErrors(tmpResult.Errors);
                ddlResult.AddWarnings(tmpResult.Warnings);
                ddlResult.TransactionResults.AddRange(tmpResult.TransactionResults.ToList());
            }
            catch (Exception e)
            {
                ddlResult.AddError(e.Message);
            }
            finally
            {
                if (enabled)
                {
                    // Runs whether the definition succeeded, threw or was skipped, so each
                    // definition in this loop gets one EndTracking once tracking is enabled.
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, ddlResult.Errors.Count() == errorCount);
                }
            }
        }
        //creates 
        foreach (var insertedAuditDefinition in insertedAuditDefinitions)
        {
            // Audit definitions follow the same path as ordinary inserts but without the check for
            // an existing object.
            using var connection = new Connection(sessionContext);
            var errorCount = ddlResult.Errors.Count();

            try
            {
                if (enabled)
                {
                    DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
                }

                var tmpResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
                SaaS.WebUI.AdminUI.Controllers.BoMetadataController boMetadataController = new(sessionContext, connection, false);
                boMetadataController.CreateBo(insertedAuditDefinition, new Dictionary<string, string>(),
                            DateTime.UtcNow, tmpResult);

                ddlResult.AddErrors(tmpResult.Errors);
                ddlResult.AddWarnings(tmpResult.Warnings);
                ddlResult.TransactionResults.AddRange(tmpResult.TransactionResults.ToList());
            }
            catch (Exception e)
            {
                ddlResult.AddError(e.Message);
            }
            finally
            {
                if (enabled)
                {
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, ddlResult.Errors.Count() == errorCount);
                }
            }
        }

        // Collection read from the session's additional data under the key UpdateBusinessObjects;
        // each updated TableRef is taken out of it before that update runs.
        var updateBusinessObjects = SaaS.WebUI.AdminUI.Controllers.CompositeTable.FindItemSetInAdditionalData(sessionContext, "UpdateBusinessObjects");
        // updates
        foreach (var updatedDefinition in updatedDefinitions)
        {
            // The removal happens before any work on the definition, so the TableRef stays removed
            // even if the update later fails.
            updateBusinessObjects.Remove(updatedDefinition.TableRef);
            using var connection = new Connection(sessionContext);
            if (enabled)
            {
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            var errorCount = ddlResult.Errors.Count();
            try
            {
                SaaS.WebUI.AdminUI.Controllers.BoMetadataController boMetadataController = new(sessionContext, connection, false);
                SaaS.WebUI.AdminUI.Controllers.DDLResult result = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
                boMetadataController.UpdateBoChanges(updatedDefinition, new Dictionary<string, string>(), DateTime.UtcNow, DateTime.UtcNow, new Dictionary<string, string>(), result, DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.AddNewForAllTables);
                ddlResult.AddErrors(result.Errors);
                ddlResult.AddWarnings(result.Warnings);
                ddlResult.TransactionResults.AddRange(result.TransactionResults.ToList());
            }
            catch (Exception e)
            {
                ddlResult.AddError(e.Message);
            }
            finally
            {
                if (enabled)
                {
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, ddlResult.Errors.Count() == errorCount);
                }
            }
        }
        // Writes the last state returned by EndTracking back to the session under
        // ChangeLogger.PatchSqlSchemaObjectState; this is reached only if no exception escaped the
        // loops.
        if (enabled)
        {
            ((ISessionContextEx)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, patchSqlSchemaObjectState, true);
        }
        return ddlResult;
    }

    /// <summary>
    /// Follows the same order and tracking scheme as the other overload but is built on
    /// CompositeTable. Exceptions thrown while creating definitions are rethrown rather than
    /// recorded, so they end the whole call and skip the remaining definitions and the final save
    /// of tracking state.
    /// </summary>
    public static SaaS.WebUI.AdminUI.Controllers.DDLResult ApplySchemaChanges(
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> insertedDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> insertedAuditDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> deletedDefinitions, 
        IEnumerable<MetaDataDefinition.Revisions.R1.TableMetaData> updatedDefinitions, 
        ISessionContext sessionContext)
    {
        // Unlike the other overload, Ok is not set here.
        var ddlResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult();

        var enabled = false;
        object patchSqlSchemaObjectState = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out enabled);

        // delete changed definitions first
        foreach (var deletedDefinition in deletedDefinitions)
        {
            using var connection = new Connection(sessionContext);
            if (enabled)
            {
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            try
            {
                var success = SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl.DeleteObject(deletedDefinition.TableRef, sessionContext, ddlResult, connection);
                if (enabled) { patchSqlSchemaObjectState = DdlController.EndTracking(connection, success); }
            }
            catch (Exception e)
            {
                ddlResult.AddError(e.Message);
                if (enabled) { patchSqlSchemaObjectState = DdlController.EndTracking(connection, false); }
            }
        }
        // TableRefs listed in the session's Rules data are created with the last
        // CreateBusinessObject argument set to false; all other TableRefs get true.
        var ruleTables = SaaS.WebUI.AdminUI.Controllers.CompositeTable.FindItemSetInAdditionalData(sessionContext, "Rules");
        // then create new definitions
        foreach (var insertedDefinition in insertedDefinitions)
        {
            using var connection = new Connection(sessionContext);
            if (enabled)
            {
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            // The per-definition result is created before the try so the finally block can judge
            // success from it: tracking ends as successful only if this result holds no errors.
            var result = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
            try
            {
                SaaS.WebUI.AdminUI.Controllers.CompositeTable ct = new(sessionContext, connection, false);
                if (!ruleTables.Contains(insertedDefinition.TableRef))
                {
                    ct.CreateBusinessObject(insertedDefinition, new Dictionary<string, string>(),
                    DateTime.UtcNow, result, true);
                }
                else
                {
                    //remove provisioning
                    ct.CreateBusinessObject(insertedDefinition, new Dictionary<string, string>(),
                    DateTime.UtcNow, result, false);
                }
            }
            catch
            {
                // The exception propagates once the finally below has ended tracking, and the
                // merge lines after the finally are skipped for this definition.
                throw;
            }
            finally
            {
                if (enabled)
                {
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, !result.Errors.Any());
                }
            }
            // Merged after the finally, so this runs only when no exception occurred.
            ddlResult.AddErrors(result.Errors);
            ddlResult.AddWarnings(result.Warnings);
            ddlResult.TransactionResults.AddRange(result.TransactionResults.ToList());
        }

        // then create new audit definitions
        foreach (var insertedAuditDefinition in insertedAuditDefinitions)
        {
            using var connection = new Connection(sessionContext);

            if (enabled)
            {
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            var result = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
            try
            {
                SaaS.WebUI.AdminUI.Controllers.CompositeTable ct = new(sessionContext, connection, false);
                ct.CreateBusinessObject(insertedAuditDefinition, new Dictionary<string, string>(),
                DateTime.UtcNow, result, true);

                // Here the merge sits inside the try, before tracking ends, and likewise runs only
                // when CreateBusinessObject did not throw.
                ddlResult.AddErrors(result.Errors);
                ddlResult.AddWarnings(result.Warnings);
                ddlResult.TransactionResults.AddRange(result.TransactionResults.ToList());
            }
            catch
            {
                throw;
            }
            finally
            {
                if (enabled)
                {
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, !result.Errors.Any());
                }
            }
        }

        // Each updated TableRef is removed from this collection before processing, and the
        // remaining collection is passed to ApplyChanges.
        var updateBusinessObjects = SaaS.WebUI.AdminUI.Controllers.CompositeTable.FindItemSetInAdditionalData(sessionContext, "UpdateBusinessObjects");
        // merge updated definitions last
        foreach (var updatedDefinition in updatedDefinitions)
        {
            updateBusinessObjects.Remove(updatedDefinition.TableRef);
            using var connection = new Connection(sessionContext);
            if (enabled)
            {
                DdlController.BeginTracking(connection, patchSqlSchemaObjectState);
            }
            // Any error added to the batch result while this definition is processed, including
            // errors merged by the nested finally, makes EndTracking report failure.
            var errorCount = ddlResult.Errors.Count();
            try
            {
                //changes for issue DEF518326.
                //Changes for the issue made to removed all readonlyField additions from existing object definitions
                //Delaying additions of readonly fields schema modifications
                //This changes will recognize when new readonly fields got added and not add to schema changes 

                var readonlyFields = new List<MetaDataDefinition.Revisions.R1.FieldMetaData>();
                var nonReadonlyFields = new List<MetaDataDefinition.Revisions.R1.FieldMetaData>();
                // gets the previously deployed definition of the business object
                var previousVersion = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(updatedDefinition.TableRef, sessionContext, connection);
                // If nothing is deployed under this TableRef yet, the update is skipped without an
                // error and tracking ends as successful.
                if (previousVersion is not null)
                {
                    //gets the fields from the old version of the schema
                    var oldFields = previousVersion.Fields;
                    var newFields = updatedDefinition.Fields;

                    //makes a list of readonly fields was not deployed before

                    var newlyAddedFields = new List<MetaDataDefinition.Revisions.R1.FieldMetaData>();
                    // Collects non-contract fields that are in the new definition but absent from
                    // the deployed one.
                    foreach (var field in newFields.Values.Where(w => !w.IsContractField))
                    {
                        if (!oldFields.ContainsKey(field.FieldName))
                        {
                            newlyAddedFields.Add(field);
                        }
                    }

                    var newlyModifiedFields = new List<MetaDataDefinition.Revisions.R1.FieldMetaData>();
                    // Collects contract fields that were deployed but are missing from the new
                    // definition.
                    foreach (var field in oldFields.Values.Where(w => w.IsContractField))
                    {
                        if (!newFields.ContainsKey(field.FieldName))
                        {
                            newlyModifiedFields.Add(field);
                        }

                    }
                    //write the new object by removing the newly added readonly fields 
                    foreach (var field in newlyAddedFields)
                    {
                        // Example: deployed fields {A (contract), B} and new fields {B, C}. C is
                        // new and not a contract field, so it is removed; A is a contract field
                        // missing from the new set, so it is added back, leaving {B, A}.
                        newFields.Remove(field.FieldName);
                    }

                    foreach (var field in newlyModifiedFields)
                    {
                        // Add cannot hit a duplicate key here, because these names were chosen for
                        // being absent from newFields and the removals above only take names out.
                        newFields.Add(field.FieldName, field);
                    }

                    var tmpResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult();
                    try
                    {
                        //validate new or modified object
                        SaaS.WebUI.AdminUI.Controllers.CompositeTable ct = new(sessionContext, connection, false);

                        // The new fields removed above are still passed separately, as
                        // newlyAddedFields, to both the validation step and the apply step.
                        ct.PreApplyChanges(updatedDefinition, new Dictionary<string, string>(), new Dictionary<string, string>(), newlyAddedFields, DateTime.UtcNow, DateTime.UtcNow, new Dictionary<string, string>(), tmpResult, DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.AddNewForAllTables);
                        // if validation fails, do not alter the schema.
                        if (!tmpResult.Errors.Any())
                        {
                            // Both steps share tmpResult, so ApplyChanges runs only when it holds
                            // no errors from PreApplyChanges.
                            ct.ApplyChanges(updatedDefinition, new Dictionary<string, string>(), new Dictionary<string, string>(), newlyAddedFields, DateTime.UtcNow, DateTime.UtcNow, tmpResult, updateBusinessObjects, DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.AddNewForAllTables);

                        }
                    }
                    finally
                    {
                        // Merged in a finally, so validation and apply messages reach the batch
                        // result even when one of the steps throws; the exception then goes on to
                        // the outer catch.
                        ddlResult.AddErrors(tmpResult.Errors);
                        ddlResult.AddWarnings(tmpResult.Warnings);
                        ddlResult.TransactionResults.AddRange(tmpResult.TransactionResults.ToList());
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions from the lookup, the field handling or either step are recorded by
                // message, and processing continues with the next updated definition.
                ddlResult.AddError(e.Message);
            }
            finally
            {
                if (enabled)
                {
                    patchSqlSchemaObjectState = DdlController.EndTracking(connection, ddlResult.Errors.Count() == errorCount);
                }
            }
        }
        if (enabled)
        {
            ((ISessionContextEx)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, patchSqlSchemaObjectState, true);
        }
        return ddlResult;
    }
    /// <summary>
    /// Uses one Connection and one FullSyncMetaData call configured by BuildParams, which turns off
    /// throwing on errors and warnings and turns off metadata and audit-metadata updates. This
    /// method then checks the returned errors itself and ignores warnings.
    /// </summary>
    [Obsolete("This is old Release Tool implementation. Use overloaded ApplySchemaChange for MCT support")]
    public static void ApplySchemaChanges(IEnumerable<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> insertedDefinitions, IEnumerable<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> deletedDefinitions, IEnumerable<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> updatedDefinitions, ISessionContext sessionContext)
    {
        // A null collection becomes an empty list; otherwise each item is copied through
        // Legacy2R1, and wrapping the lazy Select in a new List runs the conversion at once.
        var syncParams = BuildParams(sessionContext);

        // delete changed definitions first
        syncParams.DeletedBusinessObjectDefinitions
            = new List<MetaDataDefinition.Revisions.R1.TableMetaData>(deletedDefinitions == null
                ? Enumerable.Empty<MetaDataDefinition.Revisions.R1.TableMetaData>()
                : deletedDefinitions.Select<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData, MetaDataDefinition.Revisions.R1.TableMetaData>(d => Legacy2R1(d)));

        // then create new definitions last
        syncParams.NewBusinessObjectDefinitions
            = new List<MetaDataDefinition.Revisions.R1.TableMetaData>(insertedDefinitions == null
                ? Enumerable.Empty<MetaDataDefinition.Revisions.R1.TableMetaData>()
                : insertedDefinitions.Select<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData, MetaDataDefinition.Revisions.R1.TableMetaData>(d => Legacy2R1(d)));

        // merge updated definitions last
        syncParams.UpdatedBusinessObjectDefinitions
            = new List<MetaDataDefinition.Revisions.R1.TableMetaData>(updatedDefinitions == null
                ? Enumerable.Empty<MetaDataDefinition.Revisions.R1.TableMetaData>()
                : updatedDefinitions.Select<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData, MetaDataDefinition.Revisions.R1.TableMetaData>(d => Legacy2R1(d)));

        using var connection = new Connection(sessionContext);
        syncParams.Connection = connection;
        var result = DataLayer.DbMaintenance.DBMaintain.FullSyncMetaData(syncParams);
        if (result.Errors.Any())
        {
            var msg = "The following errors were encountered when synchronizing the schema:";
            // Appends every error to the header, each preceded by a newline and a tab; errors x
            // and y produce the header, then newline-tab-x, then newline-tab-y.
            msg = result.Errors.Aggregate(msg, (e, s) => e + "\n\t" + s);
            throw new Exception(msg);
        }
            
    }
}
