/*
 * Message handler that logs each REST call. It records method, URI and a local timestamp before
 * passing the request on, then adds status code, content type and response time once the inner
 * handlers answer. Responses with status 401 are not logged. The application ID comes from the
 * session context stored in the request properties. SendToLog then writes the metadata as JSON
 * through LogAccess, at debug level for 2xx and at error level for 4xx and 5xx.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Handlers
{
    /// <summary>
    /// Record that is serialized as a single JSON log entry per call; timestamps are local time
    /// from DateTime.Now.
    /// </summary>
    public class LogMetadata
    {
        /// <summary>
        /// Metadata for logging rest calls
        /// </summary>
        public string ApplicationID { get; set; }
        public string RequestContentType { get; set; }
        public string RequestUri { get; set; }
        public string RequestMethod { get; set; }
        public DateTime? RequestTimestamp { get; set; }
        public string ResponseContentType { get; set; }
        public HttpStatusCode ResponseStatusCode { get; set; }
        public DateTime? ResponseTimestamp { get; set; }
    }
    public class CustomLogHandler : DelegatingHandler
    {
        /// <summary>
        /// Log Handler for rest calls
        /// </summary>
        /// <param name="request">request message</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var logMetadata = BuildRequestMetadata(request);

            var response = await base.SendAsync(request, cancellationToken);
            // A 401 response skips logging, and with it the session-context lookup.
            if(response.StatusCode != HttpStatusCode.Unauthorized)
            {
                logMetadata = BuildResponseMetadata(logMetadata, response);
                ISessionContext sessionContext = null;

                // The session context must already be stored under ContextConst.SessionContext by
                // earlier pipeline steps; the Properties indexer throws when the key is absent.
                sessionContext = (ISessionContext)request.Properties[ContextConst.SessionContext];
                logMetadata.ApplicationID = sessionContext.ApplicationID();
                SendToLog(logMetadata);
            }
            return response;
        }

        private LogMetadata BuildRequestMetadata(HttpRequestMessage request)
        {
            return new LogMetadata
            {
                RequestMethod = request.Method.Method,
                RequestTimestamp = DateTime.Now,
                RequestUri = request.RequestUri.ToString()
            };
        }

        private LogMetadata BuildResponseMetadata(LogMetadata logMetadata, HttpResponseMessage response)
        {
            logMetadata.ResponseStatusCode = response.StatusCode;
            logMetadata.ResponseTimestamp = DateTime.Now;
            // Null-conditional access leaves the content type null for responses without content
            // or without a Content-Type header.
            logMetadata.ResponseContentType = response.Content?.Headers.ContentType?.MediaType;

            return logMetadata;
        }

        private void SendToLog(LogMetadata logMetadata)
        {
            // Nothing is logged without an application ID.
            if (!string.IsNullOrEmpty(logMetadata.ApplicationID))
            {
                // Any failure while logging is swallowed, so it cannot change the response that
                // was already produced.
                try
                {
                    // 1xx and 3xx statuses fall through both branches and are not logged. A 404,
                    // for example, is logged as an error with the code "NotFound".
                    if (logMetadata.ResponseStatusCode >= HttpStatusCode.OK && logMetadata.ResponseStatusCode < HttpStatusCode.MultipleChoices)
                    {
                        var logger = new LogAccess();
                        logger.LogDebug(SubSystemID.MoreDeeper, new LoggingContext(logMetadata.ApplicationID), new JavaScriptSerializer().Serialize(logMetadata));
                    }
                    else if (logMetadata.ResponseStatusCode >= HttpStatusCode.BadRequest)
                    {
                        var logger = new LogAccess();
                        logger.LogError(logMetadata.ResponseStatusCode.ToString(), SubSystemID.MoreDeeper, new LoggingContext(logMetadata.ApplicationID),
                            new JavaScriptSerializer().Serialize(logMetadata), null);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
