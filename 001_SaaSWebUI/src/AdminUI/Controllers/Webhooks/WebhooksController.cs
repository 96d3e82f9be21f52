/*
 * Handles admin-side create, read, update, delete and enable/disable for webhook metadata, and
 * test runs of a quick action. Reads go through the metadata registry and writes go through the
 * repository. Checks are done by IWebhooksValidator, which throws InvalidWebhookOperation. The
 * controller catches that exception, logs it and returns an unsuccessful WebhookResponseModel,
 * while other exceptions propagate. Payloads are returned as JSON strings.
 */
using System;
using System.Linq;
using System.Web;
using DataLayer;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.Telemetry;
using SaaS.WebUI.Webhooks.Exceptions;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Webhooks.Models;
using ServiceManager.Logging;
using JalleVan.WebUI.Webhooks.Exceptions;

namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public class WebhooksController
    {
        private readonly ISessionContextEx _sessionContextEx;
        private readonly IMetaDataRegistry _registry;
        private readonly IWebhooksValidator _validator;
        private readonly IConnection _connection;
        private readonly IMetaDataRepository _repository;
        private readonly IWebhookTelemetryHelper _webhookTelemetry;
        private readonly ILogAccess _logAccess;
        private readonly IWebhooksFactory _webhooksFactory;

        /// <summary>
        /// changeLogger is not stored. It is used once to put a transaction ID into the session
        /// context, which later registry and repository calls receive.
        /// </summary>
        public WebhooksController(ISessionContextEx sessionContextEx, IMetaDataRegistry registry, IWebhooksValidator validator, IConnection connection,
                                  IMetaDataRepository repository, ILogAccess logAccess, IWebhooksFactory webhooksFactory, IWebhookTelemetryHelper telemetryHelper, IChangeLogger changeLogger)
        {
            _sessionContextEx = sessionContextEx;
            _registry = registry;
            _validator = validator;
            _connection = connection;
            _repository = repository;
            _logAccess = logAccess;
            _webhooksFactory = webhooksFactory;
            _webhookTelemetry = telemetryHelper;

            changeLogger.SetTxIdInSessionContext(sessionContextEx);
        }

        /// <summary>
        /// Select is lazy, so each webhook is wrapped in a DTO while SerializeObject enumerates the
        /// items. An empty registry yields an empty JSON array.
        /// </summary>
        public WebhookResponseModel GetAll()
        {
            var items = _registry.GetAll<IWebhookMetaData>(_sessionContextEx, _connection).Select((webhook) =>
            {
                return new WebhookResponseDto(webhook);
            });

            return new WebhookResponseModel(success: true, payload: JsonConvert.SerializeObject(items));
        }

        /// <summary>
        /// Unlike Update and Delete, this only rejects a null or empty ID and does not check the
        /// GUID format. An unknown ID returns a failure response instead of throwing.
        /// </summary>
        public WebhookResponseModel Get(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return new WebhookResponseModel(success: false, message: S._S("You must provide an ID."));
            }

            var webhook = _registry.Get<IWebhookMetaData>(id, _sessionContextEx, _connection);

            if (webhook == null)
            {
                return new WebhookResponseModel(success: false, message: S._S($"Cannot find a webhook with ID: {id}."));
            }

            var webhookResponse = new WebhookResponseDto(webhook);
            return new WebhookResponseModel(success: true, payload: JsonConvert.SerializeObject(webhookResponse));
        }

        /// <summary>
        /// The ID format is checked before the registry lookup. The lookup may return null, and
        /// ValidateAdd then reports the missing quick action. Because of this, quickAction.Name is
        /// only reached after validation has passed. Telemetry is logged only after a successful
        /// insert. Repository exceptions are not caught.
        /// </summary>
        public WebhookResponseModel Add(WebhookRequestModel webhookRequest)
        {
            try
            {
                _validator.ValidateQuickActionId(webhookRequest.QuickActionId);
                var quickAction = _registry.Get<QuickActionMetaData>(webhookRequest.QuickActionId, _sessionContextEx, _connection);
                _validator.ValidateAdd(webhookRequest, quickAction);

                // QuickAction_Valid stores the quick action ID and QuickAction stores its name.
                var webhook = new WebhookMetaData
                {
                    Name = webhookRequest.Name,
                    EndpointExtension = webhookRequest.EndpointExtension,
                    Description = webhookRequest.Description,
                    IsDisabled = webhookRequest.IsDisabled,
                    QuickAction_Valid = webhookRequest.QuickActionId,
                    QuickAction = quickAction.Name
                };

                _repository.Insert(webhook, _sessionContextEx, _connection);
            }
            catch (WebhooksValidator.InvalidWebhookOperation ex)
            {
                LogException(ex, $"{nameof(WebhooksController)} - {nameof(Add)} - Exception.");
                return new WebhookResponseModel(success: false, message: S._S($"Webhook validation failed for {nameof(Add)} operation. Errors: {ex.Message}"));
            }

            _webhookTelemetry.LogCreateWebhook();
            return new WebhookResponseModel(success: true, message: S._S($"Webhook successfully created."));
        }

        public WebhookResponseModel Update(WebhookRequestModel webhookRequest)
        {
            try
            {
                _validator.ValidateQuickActionId(webhookRequest.QuickActionId);
                _validator.ValidateWebhookId(webhookRequest.Id);
                var quickAction = _registry.Get<QuickActionMetaData>(webhookRequest.QuickActionId, _sessionContextEx, _connection);
                // Loaded as the concrete WebhookMetaData so it can be changed in place and passed
                // to the repository. ValidateUpdate also uses its current EndpointExtension to
                // decide whether the uniqueness check applies.
                var webhookMetaData = _registry.Get<WebhookMetaData>(webhookRequest.Id, _sessionContextEx, _connection);
                _validator.ValidateUpdate(webhookRequest, quickAction, webhookMetaData);

                webhookMetaData.Name = webhookRequest.Name;
                webhookMetaData.EndpointExtension = webhookRequest.EndpointExtension;
                webhookMetaData.Description = webhookRequest.Description;
                webhookMetaData.IsDisabled = webhookRequest.IsDisabled;
                webhookMetaData.QuickAction_Valid = webhookRequest.QuickActionId;
                webhookMetaData.QuickAction = quickAction.Name;

                _repository.Update(webhookMetaData, _sessionContextEx, _connection);
            }
            catch (WebhooksValidator.InvalidWebhookOperation ex)
            {
                LogException(ex, $"{nameof(WebhooksController)} - {nameof(Update)} - Exception.");
                return new WebhookResponseModel(success: false, message: S._S($"Webhook validation failed for {nameof(Update)} operation. Errors: {ex.Message}"));
            }

            return new WebhookResponseModel(success: true, message: S._S("Webhook successfully updated."));
        }

        /// <summary>
        /// Only validation failures are turned into a response. The delete call sits outside the
        /// try block, so repository errors propagate to the caller.
        /// </summary>
        public WebhookResponseModel Delete(string id)
        {
            try
            {
                _validator.ValidateWebhookId(id);
                var webhookMetaData = _registry.Get<IWebhookMetaData>(id, _sessionContextEx, _connection);
                _validator.ValidateDelete(id, webhookMetaData);
            }
            catch (WebhooksValidator.InvalidWebhookOperation ex)
            {
                LogException(ex, $"{nameof(WebhooksController)} - {nameof(Delete)} - Exception.");
                return new WebhookResponseModel(success: false, message: S._S($"Webhook validation failed for {nameof(Delete)} operation. Errors: {ex.Message}"));
            }
            _repository.Delete<WebhookMetaData>(id, _sessionContextEx, _connection);
            return new WebhookResponseModel(success: true, message: S._S("Webhook successfully deleted."));
        }

        public WebhookResponseModel Disable(string id)
        {
            string responseMessage;
            try
            {
                _validator.ValidateWebhookId(id);
                var webhook = _registry.Get<WebhookMetaData>(id, _sessionContextEx, _connection);
                _validator.ValidateDisable(id, webhook);

                // Toggles the flag instead of only setting it, so calling this on a disabled
                // webhook enables it. The response message reports the new state.
                webhook.IsDisabled = !webhook.IsDisabled;
                _repository.Update(webhook, _sessionContextEx, _connection);
                responseMessage = webhook.IsDisabled ? S._S("Webhook disabled.") : S._S("Webhook enabled.");
            }
            catch (WebhooksValidator.InvalidWebhookOperation ex)
            {
                LogException(ex, $"{nameof(WebhooksController)} - {nameof(Disable)} - Exception.");
                return new WebhookResponseModel(success: false, message: S._S($"Webhook validation failed for {nameof(Disable)} operation. Errors: {ex.Message}"));
            }
            return new WebhookResponseModel(success: true, message: responseMessage);
        }

        /// <summary>
        /// The validator and the helper are both chosen by the key "quickaction". The response is
        /// successful whenever execution returns, even if the quick action itself was not OK. In
        /// that case the message carries its joined error messages.
        /// </summary>
        public WebhookResponseModel TestQuickAction(string quickActionId, ExecuteRequestBody executeRequest)
        {
            try
            {
                _validator.ValidateQuickActionId(quickActionId);

                _webhooksFactory.GetWebhookValidator("quickaction").Validate(nameof(TestQuickAction), executeRequest);

                var response = _webhooksFactory.GetWebhookHelper("quickaction").Execute(quickActionId, executeRequest.Body, executeRequest.ShouldSave);

                // Reads the client address from HttpContext.Current, so this needs an active HTTP
                // request.
                _logAccess.LogInfo(SubSystemID._214_SaaS_Web_Admin_UI, LoggingContext.FromSessionContext(_sessionContextEx), $"{nameof(WebhooksController)} - {nameof(TestQuickAction)} - 200 Success", ErrorCode._000_None, HttpContext.Current.Request.UserHostAddress);
                
                var responseMessage = response.OK() ? response.status : string.Join(", ", response?.errors?.errorMessages);
                return new WebhookResponseModel(success: true, message: responseMessage);
            }
            catch (Exception ex)
            {
                // Only execution and validation exceptions become failure responses. Anything else
                // is rethrown with its stack trace kept.
                if (ex is ExecuteWebhookException || ex is WebhooksValidator.InvalidWebhookOperation)
                {
                    LogException(ex, $"{nameof(WebhooksController)} - {nameof(TestQuickAction)} - Exception.");
                    return new WebhookResponseModel(success: false, message: S._S($"{nameof(TestQuickAction)} operation failed. {ex.Message}"));
                }
                throw;
            }
        }

        /// <summary>
        /// Logs with the webhook error code and the client IP address. Like the info log above, it
        /// needs HttpContext.Current.
        /// </summary>
        private void LogException(Exception ex, string message)
        {
            _logAccess.LogError(ErrorCode._116_Webhook_Error.ToString(), SubSystemID._214_SaaS_Web_Admin_UI, LoggingContext.FromSessionContext(_sessionContextEx), ex, message, HttpContext.Current.Request.UserHostAddress);
        }

    }
}
