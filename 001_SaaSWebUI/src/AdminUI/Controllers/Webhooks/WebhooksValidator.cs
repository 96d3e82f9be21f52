/*
 * Validates webhook requests for the controller. The public Validate methods collect error strings
 * from private checks, and EvaluateErrors then throws one InvalidWebhookOperation with all
 * messages joined by newlines. The ID format checks throw at once on the first problem. Each
 * endpoint-uniqueness check loads every webhook through the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public class WebhooksValidator : IWebhooksValidator
    {
        /// <summary>
        /// The controller catches this type, and only this type, as a validation failure.
        /// </summary>
        public class InvalidWebhookOperation : Exception
        {
            public InvalidWebhookOperation(string message) : base(message)
            {
            }

            public InvalidWebhookOperation(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        private readonly IMetaDataRegistry _registry;
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;

        public WebhooksValidator(IMetaDataRegistry registry, ISessionContext sessionContext, IConnection connection)
        {
            _registry = registry;
            _sessionContext = sessionContext;
            _connection = connection;
        }

        /// <summary>
        /// Uniqueness is always checked on add, because isNew is passed as true.
        /// </summary>
        public void ValidateAdd(WebhookRequestModel requestModel, QuickActionMetaData quickAction)
        {
            var errors = ValidateQuickActionExists(requestModel.QuickActionId, quickAction);

            errors.AddRange(ValidateMandatoryFields(requestModel));
            errors.AddRange(ValidateDescription(requestModel.Description));
            errors.AddRange(ValidateEndpointExtension(requestModel.EndpointExtension, true));
            EvaluateErrors(errors);
        }

        public void ValidateUpdate(WebhookRequestModel requestModel, QuickActionMetaData quickAction, IWebhookMetaData webhook)
        {
            var errors = ValidateQuickActionExists(requestModel.QuickActionId, quickAction);

            errors.AddRange(ValidateWebhookExists(requestModel.Id, webhook));
            errors.AddRange(ValidateMandatoryFields(requestModel));
            errors.AddRange(ValidateDescription(requestModel.Description));
            // The extension is checked for uniqueness only when it changed. Keeping "orders" on a
            // webhook that already has "orders" skips the check, because that webhook would
            // otherwise clash with itself. A null webhook makes the comparison true.
            errors.AddRange(ValidateEndpointExtension(requestModel.EndpointExtension, requestModel.EndpointExtension != webhook?.EndpointExtension));

            EvaluateErrors(errors);
        }

        public void ValidateDelete(string id, IWebhookMetaData webhookMetaData)
        {
            var errors = ValidateWebhookExists(id, webhookMetaData);
            EvaluateErrors(errors);
        }

        public void ValidateDisable(string id, IWebhookMetaData webhookMetaData)
        {
            var errors = ValidateWebhookExists(id, webhookMetaData);
            EvaluateErrors(errors);
        }

        /// <summary>
        /// Guid.TryParse accepts the standard GUID text forms, with or without hyphens or braces.
        /// </summary>
        public void ValidateQuickActionId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new InvalidWebhookOperation(S._S("You must enter a Quick Action ID."));
            }
            else if (Guid.TryParse(id, out _) == false)
            {
                throw new InvalidWebhookOperation(S._S("Quick Action ID must be in a valid format."));
            }
        }

        public void ValidateWebhookId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new InvalidWebhookOperation(S._S("You must enter a webhook ID."));
            }
            else if (Guid.TryParse(id, out _) == false)
            {
                throw new InvalidWebhookOperation(S._S("Webhook ID must be in a valid format."));
            }
        }

        private List<string> ValidateQuickActionExists(string id, QuickActionMetaData quickAction)
        {
            var errors = new List<string>();
            if (quickAction == null)
            {
                errors.Add(S._S($"Cannot find a Quick Action with ID: {id}."));
            }

            return errors;
        }

        private List<string> ValidateWebhookExists(string id, IWebhookMetaData webhook)
        {
            var errors = new List<string>();
            if (webhook == null)
            {
                errors.Add(S._S($"Cannot find a webhook with ID: {id}."));
            }

            return errors;
        }

        private List<string> ValidateEndpointExtension(string endpointExtension, bool isNew)
        {
            var errors = new List<string>();
            // The single & does not short-circuit, so the registry query runs even when isNew is
            // false.
            if (!IsEndpointExtensionUnique(endpointExtension) & isNew)
            {
                errors.Add(S._S($"A webhook with the Endpoint Extension: {endpointExtension} already exists."));
            }

            if (!string.IsNullOrEmpty(endpointExtension))
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII. For
                // example, "hook_1" fails because of the underscore.
                if (!endpointExtension.All(char.IsLetterOrDigit))
                {
                    errors.Add(S._S($"Endpoint Extension can only contain alphanumeric characters."));
                }
            }

            return errors;
        }

        /// <summary>
        /// Errors accumulate instead of stopping at the first one. The length limits are 2000
        /// characters for the endpoint extension and 100 for the name.
        /// </summary>
        private List<string> ValidateMandatoryFields(WebhookRequestModel requestModel)
        {
            var errors = new List<string>();

            if (string.IsNullOrEmpty(requestModel.EndpointExtension))
            {
                errors.Add(S._S($"You must enter an Endpoint Extension."));
            }

            if (requestModel?.EndpointExtension?.Length > 2000)
            {
                errors.Add(S._S($"Endpoint Extension must be 2000 characters or less."));
            }

            if (string.IsNullOrEmpty(requestModel.Name))
            {
                errors.Add(S._S($"You must enter a Name for your webhook."));
            }

            if (requestModel?.Name?.Length > 100)
            {
                errors.Add(S._S($"Name must be 100 characters or less."));
            }

            if (string.IsNullOrEmpty(requestModel.QuickActionId))
            {
                errors.Add(S._S($"You must enter a Quick Action ID."));
            }

            return errors;
        }

        private List<string> ValidateDescription(string description)
        {
            var errors = new List<string>();
            // A null or empty description is allowed; only lengths over 256 are reported.
            if (!string.IsNullOrEmpty(description))
            {
                if (description.Length > 256)
                {
                    errors.Add(S._S($"Description must be 256 characters or less."));
                }
            }

            return errors;
        }

        private bool IsEndpointExtensionUnique(string endpointExtension)
        {
            // Uses exact, case-sensitive string equality, so "Orders" and "orders" count as
            // different extensions.
            return _registry.GetAll<IWebhookMetaData>(_sessionContext, _connection).FirstOrDefault(x => x.EndpointExtension == endpointExtension) == null;
        }

        private void EvaluateErrors(List<string> errors)
        {
            // An empty list passes silently. Otherwise every message is joined with "\n" into the
            // exception message, which the controller puts into its response.
            if (errors.Any())
            {
                throw new InvalidWebhookOperation(string.Join("\n", errors));
            }
        }
    }
}
