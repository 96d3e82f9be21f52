/*
 * Two controller helpers: one builds a logging context from the session, tolerating a null
 * session, and labels it with channel and config id; the other answers with a status code and an
 * error id and message.
 */
using System.Net;
using System.Web.Http;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ExternalIntegrationsController
    {
        private static LoggingContext GetLoggingContext(ISessionContext sessionContext, string configId, string externalChannel)
        {
            // A channel of GitHub with config id 7 is labelled GitHub:7; without a config id the
            // label is just the channel.
            return new LoggingContext(sessionContext?.ApplicationID(), sessionContext?.SessionId(), sessionContext?.LoginID(), sessionContext?.CurrentRole(),
                string.IsNullOrEmpty(configId) ? externalChannel : externalChannel + ":" + configId);
        }

        private IHttpActionResult CreateHttpActionCustomExceptionResult(string message, int errorMessageId, HttpStatusCode statusCode = HttpStatusCode.BadRequest)
        {
            return Content(statusCode, new { ErrorMessageId = errorMessageId, Message = message });
        }
    }
}
