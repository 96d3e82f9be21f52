/*
 * Reads and writes role and branding definitions as standardized XML for one session. The provider
 * creates one accessor and one updater on first request and hands the same instances back
 * afterwards. The accessor opens a connection for each read, converts the stored object to an
 * XElement, and wraps any failure as an Exceptional. The updater only queues Insert, Update and
 * Delete calls as actions; Commit runs them over one shared connection in three phases and
 * collects their TransactionalResult entries. When InMemoryValidator is set, each read or action
 * is bracketed by DDL tracking that passes ValidatorSqlSchemaState on from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.Controllers;
using BrandingOptions = MetaDataDefinition.Revisions.R1.BrandingOptions;
using IBrandingOptions = MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions;

namespace SaaS.WebUI.MetadataServices
{
    public class RoleDefinitionProvider : IMetadataProvider
    {
        private readonly ISessionContext session;
        /// <summary>
        /// Both lazy fields share this one lock, so building the accessor and building the updater
        /// never run at the same time.
        /// </summary>
        private readonly object syncRoot = new object();
        private RoleDefinitionAccess accessor;
        private RoleDefinitionUpdate updater;

        public RoleDefinitionProvider(ISessionContext session)
        {
            this.session = session;
        }

        public IMetadataAccess GetAccessor()
        {
            // The outer check skips the lock once the accessor exists; the inner check stops a
            // second thread that waited on the lock from replacing the instance the first thread
            // created.
            if (accessor == null)
                lock (syncRoot)
                {
                    if (accessor == null) accessor = new RoleDefinitionAccess(session);
                }

            return accessor;
        }

        public IMetadataUpdate GetUpdater()
        {
            // Same double-checked pattern as GetAccessor, so all callers share one updater and its
            // queued actions.
            if (updater == null)
                lock (syncRoot)
                {
                    if (updater == null) updater = new RoleDefinitionUpdate(session);
                }

            return updater;
        }

        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            return new[] { MetadataType.Branding, MetadataType.Role };
        }

        private class RoleDefinitionAccess : IMetadataAccess
        {
            private readonly ISessionContext session;

            public RoleDefinitionAccess(ISessionContext session)
            {
                this.session = session;
            }

            //
            // Summary:
            //     Used in Validation model for memory table structure validation.
            //
            // Returns:
            //     true if memory table structure should be validated.
            public bool InMemoryValidator { get; set; }

            //
            // Summary:
            //     Used in Validation model for memory table structure validation.
            //
            // Returns:
            //     This is the SQL schema from before the transaction has begun.
            public object ValidatorSqlSchemaState { get; set; }

            /// <summary>
            /// Returns an Option built from the stored object when it is found, null when it is
            /// missing or when metadataType is neither Branding nor Role, and an Exceptional
            /// wrapping the exception if anything in the try block throws.
            /// </summary>
            public Option<XElement> Get(MetadataType metadataType, string id)
            {
                // The using statement has no braces of its own, so it covers the whole try/catch
                // and disposes the connection on every return path, including the catch.
                using (var connection = new Connection(session))
                    try
                    {
                        switch (metadataType)
                        {
                            case MetadataType.Branding:
                            {
                                // Tracking starts from the schema state saved by the previous
                                // step, and EndTracking with true stores the new state for the
                                // next step.
                                if (InMemoryValidator)
                                    DdlController.BeginTracking(connection, ValidatorSqlSchemaState);

                                var branding = Meta.Readonly.Get<IBrandingOptions>(id, session, connection);
                                if (InMemoryValidator)
                                    ValidatorSqlSchemaState = DdlController.EndTracking(connection, true);

                                // A missing branding returns null rather than an empty Option, so
                                // callers must check for null as well.
                                if (branding == null)
                                    return null;

                                // The cast gives the value the static type object, so the
                                // NativeToStandard call is resolved for object rather than for the
                                // IBrandingOptions interface.
                                return ((object)branding).NativeToStandard().ToOption();
                            }
                            case MetadataType.Role:
                            {
                                if (InMemoryValidator)
                                    DdlController.BeginTracking(connection, ValidatorSqlSchemaState);

                                var roleController = new AppDesignRoleController();
                                // Unlike the branding case, the role is loaded in its writable
                                // form through the role controller.
                                var role = roleController.GetRoleWritable(id, session, connection);
                                if (InMemoryValidator)
                                    ValidatorSqlSchemaState = DdlController.EndTracking(connection, true);

                                if (role == null)
                                    return null;

                                return ((object)role).NativeToStandard().ToOption();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, tracking is closed with false and the returned state
                        // replaces the saved one before the exception is wrapped.
                        if (InMemoryValidator)
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, false);

                        return new Exceptional<XElement>(ex);
                    }

                // Reached only for metadata types other than Branding and Role.
                return null;
            }

            public IEnumerable<Option<XElement>> GetByTableRef(string tableRef)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Both id lists are fetched now, but the Select calls are deferred, so each Get, with
            /// its own connection, runs only when the result is enumerated. Roles come first, then
            /// brandings. Enumerating the result twice repeats every read.
            /// </summary>
            public IEnumerable<Option<XElement>> GetAll()
            {
                var roleController = new AppDesignRoleController();
                var roleIds = roleController.GetAllRolesIDs(session);
                var brandingIds = roleController.GetAllBrandingIDs(session);
                return roleIds.Select(id => Get(MetadataType.Role, id)).Concat(brandingIds.Select(id => Get(MetadataType.Branding, id)));
            }

            public string Path(MetadataType metadataType, string id)
            {
                throw new NotImplementedException();
            }

            public MetadataDefinition Definition(MetadataType metadataType, string id)
            {
                throw new NotImplementedException();
            }

            public Option<XElement> GetField(string tableRef, string fieldRef)
            {
                throw new NotImplementedException();
            }


        }

        private class RoleDefinitionUpdate : ITransactionalMetadataUpdate
        {
            private readonly ISessionContext session;

            /// <summary>
            /// Holds role inserts, updates and deletes as well as branding updates; Commit runs it
            /// in the middle phase, in the order the calls were queued.
            /// </summary>
            private readonly List<Action<IConnection, List<TransactionalResult>>> actions = new List<Action<IConnection, List<TransactionalResult>>>();
            private readonly List<Action<IConnection, List<TransactionalResult>>> actionsBrandingInsert = new List<Action<IConnection, List<TransactionalResult>>>();
            private readonly List<Action<IConnection, List<TransactionalResult>>> actionsBrandingDelete = new List<Action<IConnection, List<TransactionalResult>>>();
            /// <summary>
            /// Shared flag: every queued action sets it to true when it catches its own exception,
            /// and Commit resets it before each action and reads it afterwards, because such a
            /// failure never reaches Commit's catch.
            /// </summary>
            private bool actionFailed;

            public RoleDefinitionUpdate(ISessionContext session)
            {
                this.session = session;

            }

            //
            // Summary:
            //     Used in Validation model for memory table structure validation.
            //
            // Returns:
            //     true if memory table structure should be validated.
            public bool InMemoryValidator { get; set; }

            //
            // Summary:
            //     Used in Validation model for memory table structure validation.
            //
            // Returns:
            //     This is the SQL schema from before the transaction has begun.
            public object ValidatorSqlSchemaState { get; set; }

            //
            // Summary:
            //     Commits all actions added to the updater.
            public IEnumerable<TransactionalResult> Commit()
            {
                // This one list is passed to every action, so the results of all three phases are
                // gathered here in run order.
                var transactionalResults = new List<TransactionalResult>();

                var isSuccess = true;
                // All phases use this single connection; a failing action does not stop the loop,
                // and the remaining actions still run.
                using (var connection = new Connection(session))
                {
                    foreach (var action in actionsBrandingInsert) //We want to insert branding before roles!
                    {
                        try
                        {
                            if (InMemoryValidator)
                                DdlController.BeginTracking(connection, ValidatorSqlSchemaState);

                            // isSuccess is reset for each action, so a failure in one action does
                            // not mark the next as failed.
                            isSuccess = true;
                            actionFailed = false;
                            action(connection, transactionalResults);
                            isSuccess = !actionFailed;
                        }
                        catch (Exception e)
                        {
                            // Only exceptions the action does not handle itself arrive here. A
                            // message starting with "Warning:" becomes a warning, anything else an
                            // error; the error keeps just the message when InMemoryValidator is
                            // set and the exception object otherwise.
                            isSuccess = false;
                            if (InMemoryValidator)
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                            else
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e));
                        }

                        // EndTracking gets this action's own success flag, and the returned state
                        // becomes the starting point of the next action's BeginTracking.
                        if (InMemoryValidator)
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, isSuccess);
                    }

                    // Middle phase: every queued role action and branding update, in queue order.
                    foreach (var action in actions) // Roles
                    {
                        try
                        {
                            if (InMemoryValidator)
                                DdlController.BeginTracking(connection, ValidatorSqlSchemaState);

                            isSuccess = true;
                            actionFailed = false;
                            action(connection, transactionalResults);
                            isSuccess = !actionFailed;
                        }
                        catch (Exception e)
                        {
                            isSuccess = false;
                            if (InMemoryValidator)
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                            else
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e));
                        }

                        if (InMemoryValidator)
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, isSuccess);
                    }

                    // Last phase, so every role and branding change in the batch has already run
                    // before any branding is removed.
                    foreach (var action in actionsBrandingDelete) //We want to delete roles before branding!
                    {
                        try
                        {
                            if (InMemoryValidator)
                                DdlController.BeginTracking(connection, ValidatorSqlSchemaState);

                            isSuccess = true;
                            actionFailed = false;
                            action(connection, transactionalResults);
                            isSuccess = !actionFailed;
                        }
                        catch (Exception e)
                        {
                            isSuccess = false;
                            if (InMemoryValidator)
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                            else
                                transactionalResults.Add(e.Message.StartsWith("Warning:")
                                    ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                    : new TransactionalResult(TransactionalResult.TransactionalError, e));
                        }

                        if (InMemoryValidator)
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, isSuccess);
                    }


                    // The lists are emptied only after all phases have run, so the shared updater
                    // starts the next batch with no queued actions.
                    actionsBrandingInsert.Clear();
                    actions.Clear();
                    actionsBrandingDelete.Clear();
                }

                return transactionalResults;
            }

            /// <summary>
            /// Rewrites the CLR_Type attribute in place when it names the read-only role class. For
            /// example, "SaaS.WebUI.AdminUI.Controllers.RoleDataReadOnly" becomes
            /// "SaaS.WebUI.AdminUI.Controllers.RoleData", so the later cast to RoleData matches. A
            /// missing attribute or any other value leaves the element unchanged, because only the
            /// local variable takes the default.
            /// </summary>
            private void CheckForReadOnlyType(XElement definition)
            {
                var type = definition.AttributeValue("CLR_Type") ?? typeof(object).FullName;

                // For some reason "ReadOnly" is added to this class name; map it back to the writable class.
                if (type == "SaaS.WebUI.AdminUI.Controllers.RoleDataReadOnly")
                {
                    type = "SaaS.WebUI.AdminUI.Controllers.RoleData";
                    definition.SetAttributeValue("CLR_Type", type);
                }
                        
            }

            /// <summary>
            /// Only queues work and returns an empty list at once; the real results appear in
            /// Commit. The lambda keeps a reference to definition, so any change made to the
            /// element before Commit affects what is written.
            /// </summary>
            public IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
            {
                switch (metadataType)
                {
                    case MetadataType.Branding:
                    {
                        actionsBrandingInsert.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    // If the definition converts to some other type, the cast
                                    // throws and the catch below records it as an error.
                                    var branding = (BrandingOptions)definition.StandardToNative(session);

                                    Meta.Writable.Insert(branding, session, connection); //Do not use patching because we're attempting at saving full data, which was not the case!
                                }
                                catch (Exception e)
                                {
                                    // Tells Commit that this step failed even though the exception
                                    // is handled here.
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }
                    case MetadataType.Role:
                    {
                        actions.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    // Must run before StandardToNative, so the converted object is
                                    // the writable RoleData the cast expects.
                                    CheckForReadOnlyType(definition);
                                    var role = (RoleData)definition.StandardToNative(session);

                                    var roleController = new AppDesignRoleController();
                                    // The controller returns its own result entries, which are
                                    // added to the Commit results as they are.
                                    transactionalResult.AddRange(roleController.PatchInsertRole(role, session, connection));
                                }
                                catch (Exception e)
                                {
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }
                }

                // Metadata types other than Branding and Role queue nothing and still return an
                // empty list.
                return new List<TransactionalResult>();
            }

            public IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
            {
                switch (metadataType)
                {
                    case MetadataType.Branding:
                    {
                        // Branding updates go to the middle-phase list, not the insert list, so
                        // they run in queue order among the role actions and after all branding
                        // inserts.
                        actions.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    var branding = (BrandingOptions)definition.StandardToNative(session);

                                    // Every branding update stores DateTime.MinValue as
                                    // LastModified, whatever value the definition held.
                                    branding.LastModified = DateTime.MinValue;

                                    Meta.Writable.Update(branding, session, connection); //Do not use patching because we're attempting at saving full data, which was not the case!
                                }
                                catch (Exception e)
                                {
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }
                    case MetadataType.Role:
                    {
                        actions.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    CheckForReadOnlyType(definition);
                                    var role = (RoleData)definition.StandardToNative(session);

                                    var roleController = new AppDesignRoleController();
                                    // Like insert, a role update goes through the controller's
                                    // patch call, and its result entries are added to the Commit
                                    // results.
                                    transactionalResult.AddRange(roleController.PatchUpdateRole(role, session, connection));
                                }
                                catch (Exception e)
                                {
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }
                }


                return new List<TransactionalResult>();
            }

            /// <summary>
            /// Deletes need only the id; there is no XML to convert, so an action can fail only
            /// inside the controller call.
            /// </summary>
            public IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
            {
                switch (metadataType)
                {
                    case MetadataType.Branding:
                    {
                        // Queued for the last phase of Commit, after all role actions.
                        actionsBrandingDelete.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    var roleController = new AppDesignRoleController();
                                    roleController.DeleteBrandingById(id, session, connection);
                                }
                                catch (Exception e)
                                {
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError,e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }

                    case MetadataType.Role:
                    {
                        // Role deletes share the middle-phase list, so they run in order with role
                        // inserts and updates.
                        actions.Add((connection, transactionalResult) =>
                            {
                                try
                                {
                                    var roleController = new AppDesignRoleController();
                                    roleController.DeleteRole(id, session, connection);
                                }
                                catch (Exception e)
                                {
                                    actionFailed = true;
                                    if (InMemoryValidator)
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                                    else
                                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                                }
                            }
                        );
                        break;
                    }
                }


                // As with Insert and Update, any errors show up only in Commit's results.
                return new List<TransactionalResult>();
            }
        }
    }
}
