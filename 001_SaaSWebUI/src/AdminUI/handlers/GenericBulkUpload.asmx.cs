/*
 * Passes an uploaded file's bytes to a bulk-upload pipeline, identified by the recId field. A
 * non-empty mapping field makes the bytes a new mapping configuration for that pipeline. Otherwise
 * the pipeline is run on them. ReadInputStream reads the file, and the two helpers each create a
 * GenericBulkUploadController from the current session. Every helper logs under INTEGRATIONVIEW
 * and rethrows, and no response body is written.
 */
using System;
using System.Web;

using DataLayer;
using ServiceManager.Logging;
using SaaS.WebUI.GenericBulkUpload;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Upload handler for generic bulkdata loads
    /// </summary>
    public class GenericBulkUpload : IHttpHandler
    {
        private readonly LogAccess _logAccess = new LogAccess();

        #region IHttpHandler Members
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Without a posted file or a recId the request does nothing and returns an empty
            // response.
            if (context.Request.Files.Count > 0 && !string.IsNullOrEmpty(context.Request.Params["recId"]))
            {
                var data = this.ReadInputStream(context.Request);
                // Both paths receive the same bytes and differ only in which controller method
                // gets them.
                if (!string.IsNullOrEmpty(context.Request.Params["mapping"]))
                {
                    this.UpdatePipelineConfiguration(context.Request.Params["recId"], data);
                }
                else
                {
                    this.ExecutePipeline(context.Request.Params["recId"], data); 
                }
            }
        }
        #endregion

        /// <summary>
        /// Read packet from input stream.
        /// </summary>
        /// <param name="request">Input stream.</param>
        private byte[] ReadInputStream(HttpRequest request)
        {
            try
            {
                byte[] data = new byte[request.Files[0].InputStream.Length];
                int offset = 0, read;
                // The loop ends when the buffer is full or Read returns 0. The whole array is
                // returned in either case.
                while (offset < data.Length && (read = request.Files[0].InputStream.Read(data, offset, data.Length - offset)) > 0)
                    offset += read;
                return data;
            }
            catch (Exception ex)
            {
                this._logAccess.LogError(SubSystemID.INTEGRATIONVIEW, GetLoggingContext(), ex, "Input stream read error.");
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Update mapping configuration on pipeline
        /// </summary>
        /// <param name="pipelineId"></param>
        /// <param name="data"></param>
        private void UpdatePipelineConfiguration(string pipelineId, byte[] data)
        {
            try
            {
                // A new controller is built per call from the current request's session.
                var controller = new GenericBulkUploadController(new SessionContext(ContextConverter.Convert(HttpContext.Current)));
                controller.UpdatePipelineConfiguration(pipelineId, data);
            }
            catch (Exception ex)
            {
                this._logAccess.LogError(SubSystemID.INTEGRATIONVIEW, GetLoggingContext(), ex, "Mapping configuration update error.");
                throw;
            }
        }

        /// <summary>
        /// Execute pipeline
        /// </summary>
        /// <param name="pipelineId"></param>
        /// <param name="data"></param>
        private void ExecutePipeline(string pipelineId, byte[] data)
        {
            try
            {
                var controller = new GenericBulkUploadController(new SessionContext(ContextConverter.Convert(HttpContext.Current)));
                controller.ExecutePipeline(pipelineId, data);
            }
            catch (Exception ex)
            {
                this._logAccess.LogError(SubSystemID.INTEGRATIONVIEW, GetLoggingContext(), ex, "Pipeline execution failed.");
                throw;
            }
        }

        /// <summary>
        /// The logging context is built from the application id of the current session.
        /// </summary>
        private static LoggingContext GetLoggingContext()
        {
            SessionContext sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            return new LoggingContext(sessionContext.ApplicationID());
        }
    }
}
