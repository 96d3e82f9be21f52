/*
 * Execute handles a webhook call as a quick action. It reads the raw body, wraps it in
 * ExecuteRequestBody, and uses the factory's "quickaction" validator and then its helper on it,
 * timing the helper and recording payload size. Initialize must run first on every call because
 * the session, connection, factory and telemetry all come from the current request. An
 * ExecuteWebhookException is logged with the path and client address and returned as 400 with its
 * message. A successful call returns an empty 200.
 */
using DataLayer;
using DataLayer.Revisions.R1;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.Telemetry;
using SaaS.WebUI.Webhooks.Exceptions;
using SaaS.WebUI.Webhooks.Factories;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Webhooks.Models;
using ServiceManager.Logging;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ISessionContext = DataLayer.ISessionContext;
using JalleVan.WebUI.Webhooks.Exceptions;
using JalleVan.WebUI.Webhooks.Factories;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class WebhooksController : ApiController
    {
        private ISessionContextEx _sessionContext;
        private DataLayer.IConnection _connection;
        private IWebhooksFactory _webhooksFactory;
        private IWebhookTelemetryHelper _webhookTelemetry;
        private readonly ILogAccess _logAccess;
        private readonly IMetaDataRegistry _registry = Meta.Readonly;
        private readonly IMetaDataRepository _repository = Meta.Writable;

        /// <summary>
        /// The logger comes from the dependency resolver, which must be able to supply an
        /// ILogAccess.
        /// </summary>
        public WebhooksController(ILogAccess logAccess)
        {
            _logAccess = logAccess;
        }

        /// <summary>
        /// Web API sets Request only after construction, so these fields are built per call here
        /// rather than in the constructor.
        /// </summary>
        private void Initialize()
        {
            _sessionContext = (ISessionContextEx)Request.Properties[ContextConst.SessionContext];
            _connection = new DataLayer.Connection(_sessionContext);
            _webhooksFactory = new WebhooksFactory(_connection, _sessionContext, _registry, _repository, _logAccess);
            _webhookTelemetry = new WebhookTelemetryHelper(_sessionContext, _logAccess);
        }

        [HttpPost]
        [Route("api/rest/Webhooks/Execute")]
        public async Task<IHttpActionResult> Execute(string extension)
        {
            Initialize();
            var fullPath = Request.RequestUri.PathAndQuery;
            var clientAddress = HttpContext.Current?.Request.UserHostAddress; // Mono does not keep HttpContext.Current after the await
            // The body is read before the try block, so a read failure is not turned into a 400.
            var body = await Request.Content.ReadAsStringAsync();

            try
            {
                var request = new ExecuteRequestBody
                {
                    Body = body,
                };

                // The validator and the helper are both fetched with the fixed "quickaction" key,
                // and both receive the extension and the same request object.
                var webhookValidator = _webhooksFactory.GetWebhookValidator("quickaction");
                webhookValidator.Validate(extension, request);

                var webhookHelper = _webhooksFactory.GetWebhookHelper("quickaction");
                _webhookTelemetry.StartExecuteTimer();
                // The character count is doubled to estimate the UTF-16 in-memory size, not the
                // bytes sent. For example, a 500-character body is logged as 1000 bytes.
                _webhookTelemetry.LogRequestPayloadSizeBytes(body.Length * 2);

                webhookHelper.Execute(extension, request);

                // If Validate or Execute throws, this stop call is skipped and no timing is
                // logged.
                _webhookTelemetry.StopExecuteTimerAndLog();
            }
            catch (ExecuteWebhookException e)
            {
                // Only ExecuteWebhookException is turned into a 400, so other exceptions propagate
                // out of the action.
                _logAccess.LogError(ErrorCode.BAD_REQUEST.ToString(), SubSystemID.WEBHOOK,
                    LoggingContext.FromSessionContext(_sessionContext), e, $"WebhooksController - Execute - 400 Exception ({fullPath})", clientAddress);
                return BadRequest(e.Message);
            }

            return Ok();
        }
    }
}
