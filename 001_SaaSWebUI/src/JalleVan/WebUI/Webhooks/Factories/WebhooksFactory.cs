/*
 * Picks the webhook helper and validator for an action type by comparing it, lowercased, with
 * quickaction, the only type handled here. Any other type throws ExecuteWebhookException. The
 * helper it builds shares this factory's connection, session context, metadata registry,
 * repository and logger. That helper closes the shared connection after each execution.
 */
using DataLayer;
using DataLayer.Revisions.R1;
using JalleVan.WebUI.LogHelper;
using JalleVan.WebUI.Webhooks.Exceptions;
using JalleVan.WebUI.Webhooks.Helpers;
using JalleVan.WebUI.Webhooks.Interfaces;
using JalleVan.WebUI.Webhooks.Validators;
using JalleVan.WebUI.Webhooks.Wrappers;
using JalleVan.WebUI.Wrappers;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Webhooks.Validators;
using SaaS.WebUI.Webhooks.Wrappers;
using SaaS.WebUI.Wrappers;

namespace JalleVan.WebUI.Webhooks.Factories
{
    public class WebhooksFactory : IWebhooksFactory
    {
        private readonly IConnection _connection;
        private readonly ISessionContextEx _sessionContext;
        private readonly IMetaDataRegistry _registry;
        private readonly IMetaDataRepository _repository;
        private readonly ILogAccess _logAccess;
        public WebhooksFactory(IConnection connection, ISessionContextEx sessionContext, IMetaDataRegistry registry, IMetaDataRepository repository, ILogAccess logAccess)
        {
            _connection = connection;
            _sessionContext = sessionContext;
            _registry = registry;
            _repository = repository;
            _logAccess = logAccess;
        }

        public IWebhooksHelper GetWebhookHelper(string actionType)
        {
            // The argument is lowercased first, so QuickAction also matches; a null action type
            // throws NullReferenceException here.
            if(actionType.ToLower() == "quickaction")
            {
                // The wrapper gets a new SaveBatchWrapper and null for its second argument.
                IWebhooksWrapper webhookWrapper = new WebhooksWrapper(new SaveBatchWrapper(), null);
                return new QuickActionActionTypeHelper(_connection, _sessionContext, _registry, _repository, webhookWrapper, _logAccess);
            }

            throw new ExecuteWebhookException("Helper for Action Type: " + actionType + " has not been implemented.");
        }

        public IWebhooksValidator GetWebhookValidator(string actionType)
        {
            if (actionType.ToLower() == "quickaction")
            {
                return new ExecuteActionValidator();
            }

            throw new ExecuteWebhookException("Validator for Action Type: " + actionType + " has not been implemented.");
        }
    }
}
