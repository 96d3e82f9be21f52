/*
 * Queues inserts, updates and deletes of dashboards and dashboard parts as deferred actions, then
 * runs them together in Commit. Insert, Update and Delete convert the standardized XML to the
 * native type and hand the pending action list to that type's getInsert, getUpdate or getDelete
 * helper. Update and Delete first read the current definition through the shared
 * DashboardPartDefinitionAccess, copying the validator flag and schema state to it. Commit opens
 * one connection, runs every queued action, records each failure as a warning or an error, and
 * empties the queue. Exceptions are reported as TransactionalResult entries instead of being
 * thrown, and messages starting with "Warning:" become warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class DashboardPartDefinitionUpdate : ITransactionalMetadataUpdate
    {
        #region Members and Variables

        /// <summary>
        /// Pending work. Each action receives the commit connection and the shared result list.
        /// Entries stay here until Commit runs and clears them.
        /// </summary>
        readonly List<Action<IConnection, List<TransactionalResult>>> _actions = new List<Action<IConnection, List<TransactionalResult>>>();
        readonly ISessionContext _sessionContext;
        /// <summary>
        /// Used by Update and Delete to fetch the stored definition, which is passed to the helpers
        /// as the original.
        /// </summary>
        readonly DashboardPartDefinitionAccess _dashboardPartDefinitionAccess;
        /// <summary>
        /// When true, Commit tracks each action with DdlController, and failures are recorded by
        /// message text instead of by exception object.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Schema state passed to the helpers and to BeginTracking. Commit replaces it after each
        /// successful action.
        /// </summary>
        public Object ValidatorSqlSchemaState { get; set; }
        #endregion
        public DashboardPartDefinitionUpdate(DashboardPartDefinitionAccess validationDataAccess, ISessionContext sessionContext)
        {
            _dashboardPartDefinitionAccess = validationDataAccess;
            _sessionContext = sessionContext;
        }

        /// <summary>
        /// Commit updates
        /// </summary>
        /// <returns>Results</returns>
        public IEnumerable<TransactionalResult> Commit()
        {
            // All queued actions share this single connection, which is disposed when Commit
            // returns.
            using (var connection = new Connection(_sessionContext))
            {
                var transactionalResult = new List<TransactionalResult>();

                foreach (var action in _actions)
                {
                    try
                    {
                        // Tracking is opened and closed around each action separately, so every
                        // action starts from the state left by the last successful one.
                        if (InMemoryValidator)
                        {
                            DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                        }
                        // Errors an action catches itself, as the translation actions built by
                        // AddTranslation do, never reach the catch below, so tracking still ends
                        // with true.
                        action(connection, transactionalResult);

                        if (InMemoryValidator)
                        {
                            // Only a successful action advances the stored schema state.
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (InMemoryValidator)
                        {
                            // Tracking is closed with false, and its returned state is not stored.
                            DdlController.EndTracking(connection, false);
                            // A message starting with the case-sensitive "Warning:" becomes a
                            // warning. Anything else becomes an error that carries only the
                            // message.
                            transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                        }
                        else
                        {
                            // Outside in-memory validation, the error keeps the whole exception
                            // object instead of just its message.
                            transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                        }
                    }
                }

                // Clearing here means a second Commit does not repeat the work. Failed actions are
                // dropped as well, not retried.
                _actions.Clear();

                return transactionalResult;
            }
        }

        /// <summary>
        /// Inserts new DashboardPartDefinition
        /// </summary>
        /// <returns>Results</returns>
        /// <param name="metadataType"></param>
        /// <param name="definition"></param>
        public IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
        {
            // Nothing is written here. The only results come from failures during conversion, the
            // duplicate check or queuing, and an empty list means the insert was queued.
            var transactionalResult = new List<TransactionalResult>();
            try
            {
                switch (metadataType)
                {
                    case MetadataType.ChartPart:
                        // The converter's result is cast to the type this case expects. A mismatch
                        // throws InvalidCastException, which the catch below reports as an error.
                        var chartPart = (ChartpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        ChartpartMetadata.getInsert(_actions, chartPart, _sessionContext, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.SpecialPart:
                        var mailPart = (SpecialpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        SpecialpartMetadata.getInsert(_actions, mailPart, _sessionContext, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPart:
                        var gridpart = (GridpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        GridpartMetadata.getInsert(_actions, gridpart, _sessionContext, WebUI.Dashboard.DashboardPartType.dashboardobjectgrid.ToString(), definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.Dashboard:
                        var dashboard = (Dashboard)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        // Any existing dashboard with the same name and owner blocks the insert
                        // before anything is queued.
                        if (!string.IsNullOrEmpty(WebUI.Dashboard.DashboardController.GetDashboardId(dashboard.Name, dashboard.OwnerId, _sessionContext)))
                        {
                            throw new Exception(S._S("Dashboard with the same name already exists: {0}.", dashboard.Name));
                        }
                        Dashboard.getInsert(_actions, dashboard, _sessionContext, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPartMSP:
                        var msp = (GridpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        GridpartMetadata.getInsert(_actions, msp, _sessionContext, WebUI.Dashboard.DashboardPartType.dashboardmspgridpart.ToString(), definition, InMemoryValidator, ValidatorSqlSchemaState);
                        // Types not listed fall through without queuing anything and return an
                        // empty result.
                        break;
                }

            }
            catch (Exception ex)
            {
                if (InMemoryValidator)
                {
                    // The same warning and error split as in Commit applies here.
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                }
                else
                {
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                }
            }
            return transactionalResult;
        }

        /// <summary>
        /// Updates DashboardPartDefinition
        /// </summary>
        /// <param name="definition">DashboardPartDefinition</param>
        /// <returns>Results</returns>
        /// <param name="metadataType"></param>
        public IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
        {
            // Like Insert, this only queues work. A warning for a missing item or an error ends
            // the call with nothing queued.
            var transactionalResult = new List<TransactionalResult>();
            try
            {
                // The access object must share the validator flag and schema state so that its Get
                // tracks against the same schema state.
                _dashboardPartDefinitionAccess.InMemoryValidator = InMemoryValidator;
                _dashboardPartDefinitionAccess.ValidatorSqlSchemaState = ValidatorSqlSchemaState;

                // The id comes from the incoming definition, so the stored item is looked up by
                // the id being updated.
                var current = _dashboardPartDefinitionAccess.Get(metadataType, definition.Id());
                // Get returns null when the item was not found. That case gives a warning, not an
                // error.
                if (current == null)
                {
                    string warning = $"Attempt to update MetadataType: {metadataType}, ID: {definition.Id()}. Item does not exist anymore. ";
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, warning));
                    return transactionalResult;
                }
                // Any non-null result that is not a Just, such as the Exceptional that Get returns
                // on failure, makes this cast throw, and the catch reports it as an error.
                var original = ((Just<XElement>)current).Value;

                switch (metadataType)
                {
                    case MetadataType.ChartPart:
                        var chartPart = (ChartpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        ChartpartMetadata.getUpdate(_actions, chartPart, _sessionContext, original, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPart:
                        var gridpart = (GridpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        GridpartMetadata.getUpdate(_actions, gridpart, _sessionContext, WebUI.Dashboard.DashboardPartType.dashboardobjectgrid.ToString(), original, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.SpecialPart:
                        var mailpart = (SpecialpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        SpecialpartMetadata.getUpdate(_actions, mailpart, _sessionContext, original, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.Dashboard:
                        var dashboard = (Dashboard)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        var previousDashbardId = WebUI.Dashboard.DashboardController.GetDashboardId(dashboard.Name, dashboard.OwnerId, _sessionContext);
                        // The name check allows the dashboard to keep its own name. Example:
                        // dashboard 7 keeping its name finds id 7, which matches and passes.
                        // Renaming it to a name held by dashboard 9 finds id 9 and throws.
                        if (!string.IsNullOrEmpty(previousDashbardId) && previousDashbardId != dashboard.Id)
                        {
                            throw new Exception(S._S("Dashboard with the same name already exists: {0}.", dashboard.Name));
                        }
                        // The stored definition and the new one are both passed so the helper can
                        // compare them.
                        Dashboard.getUpdate(_actions, dashboard, _sessionContext, original, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPartMSP:
                        var msp = (GridpartMetadata)MetadataStandardizer.StandardToNative(definition, _sessionContext);
                        GridpartMetadata.getUpdate(_actions, msp, _sessionContext, WebUI.Dashboard.DashboardPartType.dashboardmspgridpart.ToString(), original, definition, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                }

            }
            catch (Exception ex)
            {
                if (InMemoryValidator)
                {
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                }
                else
                {
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                }
            }
            return transactionalResult;
        }

        /// <summary>
        /// Deletes DashboardPartDefinition
        /// </summary>
        /// <param name="metadataType"></param>
        /// <param name="id">DashboardPartDefinition id</param>
        /// <returns>Results</returns>
        public IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            // Follows the same pattern as Update: read the current item, warn if it is missing,
            // then queue the type's delete helper.
            var transactionalResult = new List<TransactionalResult>();
            try
            {
                // Keeps Get's tracking aligned with this instance's validator state.
                _dashboardPartDefinitionAccess.InMemoryValidator = InMemoryValidator;
                _dashboardPartDefinitionAccess.ValidatorSqlSchemaState = ValidatorSqlSchemaState;

                var current = _dashboardPartDefinitionAccess.Get(metadataType, id);
                if (current == null)
                {
                    string warning = $"Attempt to delete MetadataType: {metadataType}, ID: {id}. Item does not exist anymore. ";
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, warning));
                    return transactionalResult;
                }
                // The stored definition is passed to the delete helpers along with the id.
                var original = ((Just<XElement>)current).Value;

                switch (metadataType)
                {
                    case MetadataType.ChartPart:
                        ChartpartMetadata.getDelete(_actions, _sessionContext, id, original, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.SpecialPart:
                        SpecialpartMetadata.getDelete(_actions, _sessionContext, id, original, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPart:
                        // Unlike Insert and Update, the grid delete helpers receive the part-type
                        // enum value, not its string.
                        GridpartMetadata.getDelete(_actions, _sessionContext, id, original, WebUI.Dashboard.DashboardPartType.dashboardobjectgrid, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.Dashboard:
                        Dashboard.getDelete(_actions, _sessionContext, id, original, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                    case MetadataType.GridPartMSP:
                        GridpartMetadata.getDelete(_actions, _sessionContext, id, original, WebUI.Dashboard.DashboardPartType.dashboardmspgridpart, InMemoryValidator, ValidatorSqlSchemaState);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (InMemoryValidator)
                {
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                }
                else
                {
                    transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                }
            }
            return transactionalResult;
        }

        /// <summary>
        /// Sets the query values. Added to be accessible from other classes
        /// </summary>
        /// <param name="iu"></param>
        /// <param name="values"></param>
        public static void SetQueryValues(InsertUpdate iu, IDictionary<string, Object> values)
        {
            // Every key except the three audit names is copied onto the statement, null values
            // included. Key matching is exact and case-sensitive.
            foreach (var item in values)
            {
                if (item.Key != "LastModified"
                    && item.Key != "CreatedBy"
                    && item.Key != "LastModBy")
                {
                    iu.SetValue(item.Key, item.Value);
                }
            }
        }
        /// <summary>
        /// Adds the translation updates based on the current object and the translation collection given.
        /// </summary>
        /// <param name="recId"></param>
        /// <param name="localeInfo"></param>
        public static void AddTranslation(string recId, List<FieldTranslation> localeInfo,
            List<Action<IConnection, List<TransactionalResult>>> _actions, ISessionContext _sessionContext, bool inMemoryValidator, Object validatorSqlSchemaState)
        {
            // A null or empty list queues nothing.
            if (localeInfo == null || localeInfo.Count == 0)
            {
                return;
            }

            // Each query from the localization controller becomes one queued action, in the order
            // the controller returns them.
            foreach (var item in DashboardLocalizationController.getObjectTranslationQuery("Frs_def_DashboardPart", recId, localeInfo, _sessionContext, inMemoryValidator, validatorSqlSchemaState))
            {
                // Each action captures its own query.
                var query = item;
                _actions.Add((connection, transactionalResult) =>
                    {
                        try
                        {
                            // The connection is attached only when Commit runs the action, so the
                            // query uses the commit connection.
                            query.Connection = connection;
                            query.Execute();
                        }
                        catch (Exception ex)
                        {
                            // Failures are caught inside the action and recorded in the commit
                            // results. Commit's own handler therefore never sees them, and the
                            // remaining actions still run.
                            if (inMemoryValidator)
                            {
                                transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex.Message));
                            }
                            else
                            {
                                transactionalResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Converts an object into an IDictionary of [Property name, Property value]
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ObjectToDictionary<T>(T item)
            where T : class
        {
            // Uses the runtime type, not T, so properties declared on a derived class are
            // included.
            var type = item.GetType();
            var values = new Dictionary<string, Object>();
            object[] indexers = new object[] { };

            foreach (var propInfo in type.GetProperties())
            {
                // The exclusion list is shared with DashboardPartDefinitionAccess, and matching is
                // exact and case-sensitive. Example: an object with Id, Name and InMemoryValidator
                // yields only {Name}.
                if (!Array.Exists(DashboardPartDefinitionAccess.ExcludedColumns, field => field.Equals(propInfo.Name)))
                {
                    // Values are stored as read, so reference-type values are shared with the
                    // object, not copied.
                    object value = propInfo.GetValue(item, indexers);
                    values.Add(propInfo.Name, value);
                }
            }
            return values;
        }
    }
}
