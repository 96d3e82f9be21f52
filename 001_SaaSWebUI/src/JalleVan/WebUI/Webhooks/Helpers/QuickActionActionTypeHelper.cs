/*
 * Runs a webhook by finding its metadata through the endpoint extension, writing the incoming body
 * into a named variable of the linked quick action and executing that action through the webhooks
 * wrapper. The public Execute(extension, request) checks that the webhook exists and is enabled,
 * then calls the Execute overload with saving on. On success it logs a summary; on failure it
 * throws that summary. The overload loads the quick action, injects the body through
 * UpdateQuickActionVariableMetaData and runs it. Failures leave as ExecuteWebhookException
 * carrying only the message, and each Execute closes the shared connection when it finishes.
 */
using System;
using DataLayer;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using JalleVan.ComponentConfigDefinition;
using JalleVan.WebUI.LogHelper;
using JalleVan.WebUI.QuickActions;
using JalleVan.WebUI.Webhooks.Constants;
using JalleVan.WebUI.Webhooks.Exceptions;
using JalleVan.WebUI.Webhooks.Interfaces;
using JalleVan.WebUI.Webhooks.Models;
using ServiceManager.Logging;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Webhooks.Models;
using System.Linq;

namespace JalleVan.WebUI.Webhooks.Helpers
{
    public class QuickActionActionTypeHelper : IWebhooksHelper
    {
        private readonly IMetaDataRegistry _registry;
        private readonly IMetaDataRepository _repository;
        private readonly IConnection _connection;
        private readonly ISessionContextEx _sessionContext;
        private readonly IWebhooksWrapper _webhooksWrapper;
        private readonly ILogAccess _logAccess;

        public QuickActionActionTypeHelper(IConnection connection, ISessionContextEx sessionContext, IMetaDataRegistry registry, IMetaDataRepository repository, IWebhooksWrapper webhooksWrapper, ILogAccess logAccess)
        {
            _connection = connection;
            _sessionContext = sessionContext;
            _registry = registry;
            _repository = repository;
            _webhooksWrapper = webhooksWrapper;
            _logAccess = logAccess;
        }

        public void Execute(string extension, ExecuteRequestBody request)
        {
            try
            {
                // The first webhook whose EndpointExtension equals the extension exactly is used;
                // any later match is ignored.
                var metadata = _registry.GetAll<IWebhookMetaData>(_sessionContext, _connection).FirstOrDefault(x => x.EndpointExtension == extension);
                if (metadata == null)
                {
                    throw new ExecuteWebhookException(S._S("This Webhook Extension doesn't exist."));
                }

                if (metadata.IsDisabled)
                {
                    throw new ExecuteWebhookException(S._S("Webhook is disabled."));
                }

                // The overload's finally has already closed the connection when it returns, so
                // steps after this call must not need it.
                var response = Execute(metadata.QuickAction_Valid, request.Body, shouldSave: true);
                var summariser = new SaveAndActionResponseSummariser(response);
                var logContent = S._S("Execution for Webhook: {0}  ", metadata.Name) + summariser.GetResultSummary();

                // A failed action is reported with the same summary text that success would log.
                if(!response.OK())
                {
                    throw new ExecuteWebhookException(logContent);
                }

                _logAccess.LogInfo(SubSystemIds.WebServices, LoggingContext.FromSessionContext(_sessionContext), logContent, ErrorCode.Empty);
            }
            catch (Exception e)
            {
                // Every exception, including this method's own, is rewrapped with only its
                // message, so the original type and stack trace are dropped.
                throw new ExecuteWebhookException(e.Message);
            }
            finally
            {
                _connection.Close();
            }
        }

        public SaveAndActionResponse Execute(string quickActionId, string body, bool shouldSave)
        {
            try
            {
                var quickAction = GetQuickAction(quickActionId);

                // The body is injected only into composite actions, so only they require one;
                // other quick actions may run with an empty body.
                if (quickAction is CompositeActionMetaData && string.IsNullOrEmpty(body))
                {
                    throw new ExecuteWebhookException(S._S("Webhook must have content supplied when using a Composite Quick Action."));
                }

                quickAction = UpdateQuickActionVariableMetaData(quickAction, WebhooksConstants.WebhooksVariableName, body);

                var systemActionDef = _webhooksWrapper.GetSystemActionDef(quickAction);
                
                // The body is passed again alongside an action definition that already holds it in
                // its variable.
                return _webhooksWrapper.ExecuteQuickAction(_sessionContext, systemActionDef, shouldSave, body);
            }
            catch(Exception e)
            {
                throw new ExecuteWebhookException(e.Message);
            }
            finally
            {
                _connection.Close();
            }
        }

        private QuickActionMetaData GetQuickAction(string quickActionId)
        {
            var quickAction = _repository.Get<QuickActionMetaData>(quickActionId, _sessionContext, _connection);

            if(quickAction == null)
            {
                throw new ExecuteWebhookException(S._S("Invalid Quick Action."));
            }

            return quickAction;
        }

        /// <summary>
        /// This will update the static variable metadata with the new body of the webhook
        /// </summary>
        /// <param name="quickAction">Quick action containing a variable</param>
        /// <param name="variableName">Variable that we will update its value</param>
        /// <param name="newValue">The new value we will set the variable to be</param>
        private QuickActionMetaData UpdateQuickActionVariableMetaData(QuickActionMetaData quickAction, string variableName, string newValue)
        {
            // Edits go to the writable result of CloneToWritable rather than to the object the
            // repository returned; a non-composite action comes back in that form unchanged.
            var writableQuickAction = quickAction.CloneToWritable();
            var compositeAction = writableQuickAction as CompositeActionMetaData;
            if (compositeAction != null)
            {
                var actions = compositeAction.actions;
                // Variable actions are chosen by comparing ActionType with the name of
                // QuickActionType.Variables, then cast.
                var queryActions = actions.Where(y => y.ActionType == QuickActionType.Variables.ToString()).ToList().Cast<VariablesActionMetaData>();
                
                if(!queryActions.Any())
                {
                    throw new ExecuteWebhookException(S._S("You must set up a variable for your Quick Action."));
                }
                
                // The first variable action declaring a parameter with this name wins, e.g. the
                // one listing WebhookBody among its parameters.
                VariablesActionMetaData queryActionMetaData = queryActions.FirstOrDefault(x => x.ParameterValues.Select(y => y.Name).Contains(variableName));
                
                if(queryActionMetaData == null)
                {
                    throw new ExecuteWebhookException(S._S(variableName + " is not a valid name for the associated Quick Action variable."));
                }
                
                VariablesParameterValue param = queryActionMetaData.ParameterValues.First(x => x.Name == variableName);
                
                if (param.Expression == null)
                {
                    throw new ExecuteWebhookException(S._S("You must set up an expression in your Quick Action variable."));
                }

                // Only a literal expression can hold the raw body; any other expression tree is
                // rejected.
                if(!(param.Expression.Tree is ExpressionMetaData.LiteralNode node))
                {
                    throw new ExecuteWebhookException(S._S("Invalid Quick Action variable. Please verify and try again."));
                }

                // For a body of {"id":5}, both the literal node's value and the expression text
                // become that exact string, keeping the two in step.
                node.Value = newValue;
                param.Expression.Tree = node;
                param.ExpressionText = newValue;
                
                writableQuickAction = compositeAction;
            }

            return writableQuickAction;
        }
    }
}
