/*
 * Serves script-callable web methods that list, inspect, save, validate, delete and run
 * bulk-upload pipelines. Most methods check the session, create a new GenericBulkUploadController
 * from the current SessionContext and pass the work to it. Any exception is logged under
 * SubSystemID.BulkLoad with a context from GetLoggingContext and then rethrown. Stored passwords
 * are blanked before a pipeline is returned to a caller. On save and validate, EnsurePassword
 * copies the stored password back when the client sent none and the location is unchanged.
 * Pipelines can be run in three ways: with the current session, by API-key authorization, or by
 * username and password, which builds a fresh SessionContext.
 */
using DataLayer;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using SaaS.WebUI.GenericBulkUpload;
using SaaS.WebUI.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using System.Xml.Linq;
using DataLayer.ConnectionPool;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for GenericBulkUpload
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class GenericBulkUpload : AdminUiWebService
    {
        /// <summary>
        /// A single LogAccess per service instance, used by every method for both debug and error
        /// entries.
        /// </summary>
        private LogAccess _logAccess = new LogAccess();

        public GenericBulkUpload()
        {
        }

        public GenericBulkUpload(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        private LoggingContext GetLoggingContext()
        {
            // Uses the session for the logging context only when the session has an application
            // ID. Otherwise it falls back to the current HTTP context, so a failure such as a
            // missing session can still be logged.
            if (SessionContext != null && !string.IsNullOrEmpty(SessionContext.ApplicationID()))
            {
                return LoggingContext.FromSessionContext(SessionContext);
            }

            return LoggingContext.FromHttpContext(ContextConverter.Convert(HttpContext.Current));
        }

        /// <summary>
        /// Returns pipelines with their passwords still set. Callers that send results to a client
        /// must blank the passwords first, as LoadPipelines does.
        /// </summary>
        private IEnumerable<PipelineResult> LoadPipelinesInternal()
        {
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                return controller.LoadPipelines();
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Load pipelines error.");
                throw;
            }
        }

        [WebMethod]
        public object LoadPipelines()
        {
            IEnumerable<PipelineResult> pipelines = LoadPipelinesInternal();
            foreach (var p in pipelines)
            {
                // Sets each pipeline's Password to an empty string so that no stored password is
                // sent in the response.
                p.Password = "";
            }
            return pipelines;
        }

        [WebMethod]
        public object LoadPipelineHistory(string pipelineName, string objectName, DateTime? minDate, DateTime? maxDate, long offset, long count)
        {
            try
            {
                SessionAssert(500);

                var controller = new GenericBulkUploadController(SessionContext);
                return controller.LoadPipelineHistory(pipelineName, objectName, minDate, maxDate, offset, count);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Load pipeline history error.");
                throw;
            }
        }

        [WebMethod]
        public PipelineResult SavePipeline(PipelineResult pipeline, bool scheduleSettingsChanged)
        {
            // Passes userSuppliedPassword as true, so EnsurePassword never fills in the stored
            // password here. Whatever Password the caller sends, including an empty one, is saved
            // as sent.
            return SavePipelineInternal(pipeline, scheduleSettingsChanged, true);
        }

        [WebMethod]
        public PipelineResult SavePipelineFromUI(PipelineResult pipeline, bool scheduleSettingsChanged, bool userSuppliedPassword)
        {
            return SavePipelineInternal(pipeline, scheduleSettingsChanged, userSuppliedPassword);
        }

        private PipelineResult SavePipelineInternal(PipelineResult pipeline, bool scheduleSettingsChanged, bool userSuppliedPassword)
        {
            try
            {
                SessionAssert(500);
                // This check uses the system-settings read-only flag, not the security-settings
                // flag.
                if (ReadOnlySettings.disableSystemSettingsInROMode)
                {
                    MetaDataChangeAssert();
                }

                var controller = new GenericBulkUploadController(SessionContext);
                // EnsurePassword has to run before the save, so that an edit which leaves the
                // password empty and keeps the same location keeps the stored password.
                EnsurePassword(pipeline, userSuppliedPassword, SessionContext);
                // The transaction id is set in the session context before SavePipeline runs, so it
                // is already in place during the save.
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return controller.SavePipeline(pipeline, scheduleSettingsChanged);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Save pipeline error.");
                throw;
            }
        }


        [WebMethod]
        public string GetScheduleDescription(string scheduleId)
        {
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                return controller.GetScheduleDescription(scheduleId);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Get schedule description error.");
                throw;
            }
        }

        [WebMethod]
        public string ValidateLocation(PipelineResult pipeline, bool userSuppliedPassword)
        {
            try
            {
                SessionAssert(500);

                // Copies the stored password back first, so an existing pipeline's location can be
                // checked without the client sending the password again.
                EnsurePassword(pipeline, userSuppliedPassword, SessionContext);

                var controller = new GenericBulkUploadController(SessionContext);
                return controller.ValidateLocation(pipeline);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Validate location error.");
                throw;
            }
        }

        [WebMethod]
        public object GetPipeline(string pipelineId)
        {
            PipelineResult pipeline = GetPipelineInternal(pipelineId);
            // The null check matters because the value from GetPipelineInternal may be null, and
            // setting Password on null would throw.
            if (pipeline != null)
            {
                pipeline.Password = "";
            }
            return pipeline;
        }

        private PipelineResult GetPipelineInternal(string pipelineId)
        {
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                // The explicit cast lets null through but throws InvalidCastException for any
                // other type; that exception is then logged and rethrown.
                return (PipelineResult)controller.GetPipeline(pipelineId);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Get pipeline error.");
                throw;
            }
        }

        [WebMethod]
        public object GetPipelineForUI(string pipelineId)
        {
            // Goes through the public GetPipeline, so the password is already empty when the
            // pipeline reaches this point.
            PipelineResult pipeline = (PipelineResult)GetPipeline(pipelineId);
            if (pipeline != null)
            {
                pipeline.Password = "";
            }
            return pipeline;
        }

        [WebMethod]
        public void DeletePipeline(string recId)
        {
            try
            {
                SessionAssert(500);
                // Deleting is the only pipeline operation in this class that also requires admin
                // rights.
                AdminRightsAssert();
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                if (ReadOnlySettings.disableSystemSettingsInROMode)
                {
                    MetaDataChangeAssert();
                }
                var controller = new GenericBulkUploadController(SessionContext);
                controller.DeletePipeline(recId);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Delete pipeline error.");
                throw;
            }
        }

        /// <summary>
        /// Execute requested pipeline
        /// </summary>
        /// <param name="recId">Id of the pipeline - base64 encoded name of the file.</param>
        [WebMethod]
        public void ExecutePipeline(string recId)
        {
            // The "+" and "-" debug lines mark when the method is entered and when it finishes.
            // The "-" line is written only when execution does not throw.
            _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "+GenericBulkUpload.ExecutePipeline.");

            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                controller.ExecutePipeline(recId);
                _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "-GenericBulkUpload.ExecutePipeline.");
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Pipeline execution failed.");
                throw;
            }
        }

        /// <summary>
        /// Execute requested pipeline
        /// </summary>
        /// <param name="recId">Id of the pipeline - base64 encoded name of the file.</param>
        [WebMethod]
        public void ExecutePipelineWithAuth(string recId, string key)
        {
            // Authorizes by API key only when the request is not already authorized. A refused key
            // throws inside the try block, so it takes the same path as any other failure: it is
            // logged and followed by SendError with a 403 status.
            if (!IsAuthorized)
            {
                try
                {
                    if (!SessionController.AuthorizeAPIKey(key, HttpContext.Current, ContextConverter.Convert(SendCookies), AppPath)
                        .Authorized)
                    {
                        throw new Exception("Failed to authorize the API key.");
                    }
                }
                catch (Exception ex)
                {
                    _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, S._S("Failed to initialize with API keys."));
                    var context = ContextConverter.Convert(HttpContext.Current);
                    SendError(403, S._S("Failed to initialize with API keys.", context));
                }
            }
            // After the authorization block, execution goes through the same session check and
            // controller call as ExecutePipeline.
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                controller.ExecutePipeline(recId);
                _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "-GenericBulkUpload.ExecutePipelineWithAuth.");
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Pipeline execution failed.");
                throw;
            }
        }

        /// <summary>
        /// Execute requested pipeline
        /// </summary>
        [WebMethod]
        public void ExecutePipelineSource(string username, string password, string tenantId, string role, string pipelineName, Byte[] source)
        {
            _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "+GenericBulkUpload.ExecutePipelineSource.");

            try
            {
                DataLayer.SessionInfo si;
                SaaS.WebUI.Extensions.Roles outRoles;
                // Authenticates with the supplied credentials instead of checking an existing
                // session. Any result other than Success throws a SecurityException, which the
                // catch block logs and rethrows.
                Extensions.HttpAuthStatus authStatus = AuthenticationUtilities.AuthenticateUser(username, password, tenantId, role,
                    out outRoles, out si);
                if (authStatus != Extensions.HttpAuthStatus.Success)
                {
                    throw new System.Security.SecurityException("Authentication failed.");
                }

                // The controller gets a new SessionContext built from the authenticated
                // SessionInfo and the current HTTP context, not this service's own SessionContext.
                var controller = new GenericBulkUploadController(new SessionContext(si, ContextConverter.Convert(HttpContext.Current)));
                // The uploaded bytes in source are passed to the controller together with the
                // pipeline name.
                controller.ExecutePipelineByName(pipelineName, source);
                _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "-GenericBulkUpload.ExecutePipelineSource.");
            }
            catch (Exception ex)
            {
                // GetLoggingContext reads this service's SessionContext, not the one built from
                // si. If that SessionContext has no application ID, the HTTP context is used for
                // logging.
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Pipeline execution failed.");
                throw;
            }
        }

        /// <summary>
        /// Execute requested pipeline
        /// </summary>
        [WebMethod]
        public void ExecutePipelineByName(string username, string password, string role, string tenantId, string pipelineName)
        {
            _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "+GenericBulkUpload.ExecutePipelineByName.");

            try
            {
                DataLayer.SessionInfo si;
                SaaS.WebUI.Extensions.Roles outRoles;
                // The arguments go to AuthenticateUser as tenantId and then role, while this
                // method's own parameters list role before tenantId.
                Extensions.HttpAuthStatus authStatus = AuthenticationUtilities.AuthenticateUser(username, password, tenantId, role,
                    out outRoles, out si);
                if (authStatus != Extensions.HttpAuthStatus.Success)
                {
                    throw new System.Security.SecurityException("Authentication failed.");
                }
                
                var controller = new GenericBulkUploadController(new SessionContext(si, ContextConverter.Convert(HttpContext.Current)));
                // No source bytes are given here, so the controller runs the named pipeline by
                // name alone.
                controller.ExecutePipelineByName(pipelineName);
                _logAccess.LogDebug(SubSystemID.BulkLoad, GetLoggingContext(), "-GenericBulkUpload.ExecutePipelineByName.");
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Pipeline execution failed.");
                throw;
            }
        }

        [WebMethod]
        public object GetBusinessObjects()
        {
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                return controller.GetBusinessObjects();
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Business objects load error.");
                throw;
            }
        }

        [WebMethod]
        public object GetTimeZones()
        {
            try
            {
                SessionAssert(500);
                var controller = new GenericBulkUploadController(SessionContext);
                return controller.GetTimeZones();
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BulkLoad, GetLoggingContext(), ex, "Time zones load error.");
                throw;
            }
        }

        private void EnsurePassword(PipelineResult pipeline, bool userSuppliedPassword, ISessionContext sessionContext)
        {
            // All four conditions must hold: a session id is present, the incoming password is
            // empty, the caller did not supply one, and the pipeline has a RecId, which means it
            // already exists. A new pipeline with no RecId is never filled in.
            if (!string.IsNullOrEmpty(sessionContext.SessionId()) &&
                string.IsNullOrEmpty(pipeline.Password) &&
                !userSuppliedPassword &&
                !string.IsNullOrEmpty(pipeline.RecId))
            {
                // Loads the stored copy through GetPipelineInternal, which checks the session
                // again and logs any error. For example, if the stored and incoming Location are
                // equal, the stored password is copied in; if the location has changed, the
                // password stays empty.
                PipelineResult old = GetPipelineInternal(pipeline.RecId);
                if (old.Location == pipeline.Location)
                {
                    pipeline.Password = old.Password;
                }
            }
        }
    }
}
