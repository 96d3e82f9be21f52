/*
 * Applies standardized XML metadata changes in two ways: business object definitions are only
 * queued in four lists, while every other kind is converted to its native class and written at
 * once through a generic TypedMetadataUpdate method found by reflection. Commit hands the queued
 * business objects to SchemaSynchronizationHelper in one batch, turns its errors and warnings into
 * results, runs CommitActions and then clears every queue. Business object changes therefore take
 * effect only after Commit, and the instance carries that pending state between calls.
 * ValidatorSqlSchemaState is refreshed from ChangeLogger after immediate writes and after the
 * schema batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DataLayer;
using ServiceManager.Logging;
using ServiceManager.Shared;
using ServiceManager.Shared.DataLayer;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.Controllers;

using SaaS.ComponentConfigDefinition;
using MetaDataDefinition.Revisions.R1;

using SubSystemID = ServiceManager.Logging.SubSystemID;

namespace SaaS.WebUI.MetadataServices
{
    public class MetadataUpdate : ITransactionalMetadataUpdate
    {
        /// <summary>
        /// Passed to every standardization, lookup, logging and typed update call; it is null when
        /// the instance comes from MetadataProvider.
        /// </summary>
        private ISessionContext SessionContext { get; set; }
        /// <summary>
        /// Filled by Delete, Insert and Update for business objects and read only by Commit, which
        /// clears all four lists.
        /// </summary>
        private List<TableMetaData> DeletedBusinessObjectDefinitions { get; set; }
        private List<TableMetaData> InsertedBusinessObjectDefinitions { get; set; }
        /// <summary>
        /// Inserted tables whose name begins with Audit_ are kept apart from other inserts and
        /// reach the schema helper as their own list.
        /// </summary>
        private List<TableMetaData> InsertedAuditBusinessObjectDefinitions { get; set; }
        private List<TableMetaData> UpdatedBusinessObjectDefinitions { get; set; }
        /// <summary>
        /// Run in list order at the end of Commit, after the schema batch; an exception from one
        /// becomes an error result and the remaining actions still run.
        /// </summary>
        private List<global::System.Action> CommitActions { get; set; }
        // define that validator runs in memory

        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Holds the latest object from ChangeLogger.GetPatchSqlSchemaObjectState and is
        /// overwritten on each refresh; the rebuild flag returned by that call is discarded every
        /// time.
        /// </summary>
        public object ValidatorSqlSchemaState { get; set; }

        public MetadataUpdate(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
            DeletedBusinessObjectDefinitions = new List<TableMetaData>();
            InsertedBusinessObjectDefinitions = new List<TableMetaData>();
            InsertedAuditBusinessObjectDefinitions = new List<TableMetaData>();
            UpdatedBusinessObjectDefinitions = new List<TableMetaData>();
            CommitActions = new List<global::System.Action>();
        }

        /// <summary>
        /// Takes the first public TypedMetadataUpdate method whose name matches and whose parameter
        /// count equals parameters.Length, closes it over the given CLR type and invokes it on
        /// TypedMetadataUpdate.Instance. Example: deleting a Grid calls
        /// Delete&lt;GridMetaData&gt;(id, SessionContext). The match must be generic with one type
        /// parameter and return a List&lt;TransactionalResult&gt;; with no match, FirstOrDefault
        /// yields null and the call throws NullReferenceException, and exceptions from the invoked
        /// method arrive wrapped in TargetInvocationException.
        /// </summary>
        private IEnumerable<TransactionalResult> DoOperation(string methodName, object[] parameters, Type type)
        {
            List<TransactionalResult> results = new List<TransactionalResult>();

            // Logs parameters[0], the definition or the id, so parameters must not be empty.
            new LogAccess().LogDebug(SubSystemID.MetaDataUpdate, LoggingContext.FromSessionContext(SessionContext), $"DoOperation: {methodName} {parameters[0]} {type}");

            // Generic way of calling metadata deletion methods from the TypedMetadataUpdateClass           
            var method = typeof(TypedMetadataUpdate)
                            .GetMethods()
                            .Where(m => (m.Name == methodName) && (m.GetParameters().Count() == parameters.Count()))
                            .FirstOrDefault()
                            .MakeGenericMethod(type);

            results.AddRange((List<TransactionalResult>)method.Invoke(TypedMetadataUpdate.Instance, parameters));

            return results;
        }

        public IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement standardizedDefinition)
        {
            List<TransactionalResult> results = new List<TransactionalResult>();

            // Resolved first, so a kind with no CLR mapping throws NotImplementedException before
            // any conversion happens.
            Type type = metadataType.ToClrType();
            var metadata = MetadataStandardizer.StandardToNative(standardizedDefinition, SessionContext);

            // Business objects are only queued here and yield no results; every other kind is
            // inserted immediately.
            if (metadataType == MetadataType.BusinessObject)
            {
                var tableObj = (TableMetaData)metadata;
                // The prefix test is case-sensitive: a table named Audit_Incident joins the audit
                // queue, while audit_Incident joins the regular insert queue.
                if (tableObj.TableName.StartsWith("Audit_"))
                    InsertedAuditBusinessObjectDefinitions.Add((TableMetaData)metadata);
                else
                    InsertedBusinessObjectDefinitions.Add(tableObj);
            }
            else
            {
                results.AddRange(DoOperation(methodName: "Insert", parameters: new object[] { metadata, SessionContext }, type: type));
                ValidatorSqlSchemaState = ChangeLogger.GetPatchSqlSchemaObjectState(SessionContext, out bool rebuild);
            }

            return results;
        }

        public IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement standardizedDefinition)
        {
            List<TransactionalResult> results = new List<TransactionalResult>();

            Type type = metadataType.ToClrType();
            var metadata = MetadataStandardizer.StandardToNative(standardizedDefinition, SessionContext);

            if (metadataType == MetadataType.BusinessObject)
            {
                var tableObj = (TableMetaData)metadata;
                // For a subtype, the parent is found by the subtype's table name followed by "#".
                // For each field both tables define, when BusinessObjectCtrl.IsEqual reports them
                // different and their IsLocalizable flags differ, the child takes the parent's
                // flag: for example, a parent field that is localizable and a child copy that is
                // not leaves the child marked localizable.
                if (tableObj.ObjectType == ObjectType.Subtype)
                {
                    TableMetaData parentTable = MetadataUtils.FindByTableRef<TableMetaData>(tableObj.TableName + "#", SessionContext);
                    foreach (KeyValuePair<string, FieldMetaData> fieldInfo in parentTable.Fields)
                    {
                        if (tableObj.Fields.ContainsKey(fieldInfo.Key))
                        {
                            var childField = tableObj.Fields[fieldInfo.Key];
                            if (BusinessObjectCtrl.IsEqual(childField, fieldInfo.Value) == false
                                && childField.IsLocalizable != fieldInfo.Value.IsLocalizable)
                            {
                                childField.IsLocalizable = fieldInfo.Value.IsLocalizable;
                            }
                        }
                    }
                }
                // Queued for Commit whatever its object type; this branch still falls through to
                // the validator refresh below.
                UpdatedBusinessObjectDefinitions.Add(tableObj);
            }
            else if (metadataType == MetadataType.Grid)
            {
                if (((GridMetaData)metadata).Name == "WebUIServiceReqTemplate")
                {
                    // Returning here skips the validator refresh at the end, so an update of this
                    // grid yields an empty result and writes nothing.
                    return results;
                }
                results.AddRange(DoOperation(methodName: "Update", parameters: new object[] { metadata, SessionContext }, type: type));
            }
            else if (metadataType == MetadataType.RuleOverride)
            {
                string id = standardizedDefinition.Id();
                if (standardizedDefinition.Attribute("ObjectType") != null)
                {
                    id = Meta.CreateId(standardizedDefinition.Attribute("ObjectType").Value, id);
                }
                results.AddRange(DoOperation(methodName: "Update", parameters: new object[] { metadata, SessionContext }, type: type));
            }
            else
            {
                results.AddRange(DoOperation(methodName: "Update", parameters: new object[] { metadata, SessionContext }, type: type));
            }

            // Reached by every branch except the skipped grid, including queued business objects,
            // unlike in Insert and Delete.
            ValidatorSqlSchemaState = ChangeLogger.GetPatchSqlSchemaObjectState(SessionContext, out bool rebuild);

            return results;
        }

        public IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            List<TransactionalResult> results = new List<TransactionalResult>();

            Type type = metadataType.ToClrType();
            // A business object must already exist: its current definition is read and queued, and
            // a missing one yields a single NotFound warning with nothing queued. Other kinds are
            // deleted immediately by id.
            if (metadataType == MetadataType.BusinessObject)
            {
                var tableToBeDeleted = Meta.Readonly.Get<TableMetaData>(id, SessionContext);
                if (tableToBeDeleted == null)
                {
                    string error = string.Format("Can not delete Business Object {0}. It does not exist in database.", id);
                    results.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, error, TransactionalCode.NotFound));
                    return results;
                }
                DeletedBusinessObjectDefinitions.Add((TableMetaData)tableToBeDeleted);
            }
            else
            {
                results.AddRange(DoOperation(methodName: "Delete", parameters: new object[] { id, SessionContext }, type: type));
                ValidatorSqlSchemaState = ChangeLogger.GetPatchSqlSchemaObjectState(SessionContext, out bool rebuild);
            }

            return results;
        }

        public IEnumerable<TransactionalResult> Commit()
        {
            List<TransactionalResult> results = new List<TransactionalResult>();

            // Schema work runs only when at least one of the four queues holds an entry;
            // BoMetadataController.EnableNewBoHandling is read at commit time to choose the
            // helper.
            if (InsertedBusinessObjectDefinitions.Count > 0 || InsertedAuditBusinessObjectDefinitions.Count > 0 || DeletedBusinessObjectDefinitions.Count > 0 || UpdatedBusinessObjectDefinitions.Count > 0)
            {
                DDLResult ddlResult;
                if (BoMetadataController.EnableNewBoHandling)
                {
                    ddlResult = SchemaSynchronizationHelper.ApplySchemaChangesNewImplementation(
                        InsertedBusinessObjectDefinitions, InsertedAuditBusinessObjectDefinitions,
                                DeletedBusinessObjectDefinitions, UpdatedBusinessObjectDefinitions, SessionContext);
                }
                else
                {
                    ddlResult = SchemaSynchronizationHelper.ApplySchemaChanges(InsertedBusinessObjectDefinitions, InsertedAuditBusinessObjectDefinitions,
                        DeletedBusinessObjectDefinitions, UpdatedBusinessObjectDefinitions, SessionContext);
                }

                // cache top validation errors
                ValidatorSqlSchemaState = ChangeLogger.GetPatchSqlSchemaObjectState(SessionContext, out bool rebuild);

                // When TransactionResults is null, the null-conditional lookups below leave
                // errorResults and warningResults null, and every message becomes a newly built
                // result.
                var transactionResults = ddlResult.TransactionResults?.ToList();

                // add error results if any
                if (ddlResult.Errors.Any())
                {
                    var errorResults = transactionResults?.FindAll(tr => tr.TransactionalResultType == TransactionalResult.TransactionalError);
                    foreach (string err in ddlResult.Errors)
                    {
                        // Each error string is matched by exact message text to a result from the
                        // helper and reuses it, or else a plain error is built. Example: Errors
                        // [A, B] with only A among the helper's results gives the helper's A plus
                        // a new B. Helper results whose message is not in Errors are not reported,
                        // and a repeated message reuses the same first match.
                        TransactionalResult tr = errorResults?.Find(t => t.GetTransactionalMessage() == err);
                        if (tr == null)
                            tr = new TransactionalResult(TransactionalResult.TransactionalError, err);
                        results.Add(tr);
                    }
                }
                // add warning results if any
                if (ddlResult.Warnings.Any())
                {
                    var warningResults = transactionResults?.FindAll(tr => tr.TransactionalResultType == TransactionalResult.TransactionalWarning);
                    foreach (string warn in ddlResult.Warnings)
                    {
                        // Warnings are matched the same way as errors, only against the helper's
                        // warning results.
                        TransactionalResult tr = warningResults?.Find(t => t.GetTransactionalMessage() == warn);
                        if (tr == null)
                            tr = new TransactionalResult(TransactionalResult.TransactionalWarning, warn);
                        results.Add(tr);
                    }
                }
            }

            // Runs whether or not the schema step reported errors or schema work happened at all.
            foreach (global::System.Action ca in CommitActions)
            {
                try
                {
                    ca();
                }
                catch (Exception ex)
                {
                    // InMemoryValidator selects a result built from the message text alone or one
                    // built from the exception itself.
                    results.Add(InMemoryValidator
                        ? new TransactionalResult(TransactionalResult.TransactionalError, ex.Message)
                        : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                }
            }

            // All queues are cleared even after errors, so a later Commit does not retry a failed
            // batch and the instance starts a fresh one.
            CommitActions.Clear();
            DeletedBusinessObjectDefinitions.Clear();
            InsertedBusinessObjectDefinitions.Clear();
            InsertedAuditBusinessObjectDefinitions.Clear();
            UpdatedBusinessObjectDefinitions.Clear();

            return results;
        }
    }
}
