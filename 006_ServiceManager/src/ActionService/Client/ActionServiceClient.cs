using System;
using DataLayer;
using Newtonsoft.Json;
using SaaS.WebUI.Action;
using SaaS.WebUI.Extensions;

namespace ServiceManager.ActionService.Client
{
    public class ActionServiceClient : IActionServiceClient
    {
        private readonly ISessionContext _sessionContext;

        public ActionServiceClient(ISessionContext sessionContext)
        {
            _sessionContext = sessionContext ?? throw new ArgumentNullException("sessionContext");
        }

        public SaveActionAndContextResponse ExecuteQuickAction(ExecuteActionRequest request)
        {
            return Run(request, null);
        }

        public SaveActionAndContextResponse ResumeExecution(ExecuteActionRequest request)
        {
            return Run(request, request.ContextId);
        }

        // The action service runs the quick action on the record in the tenant database as a save with the action; an action
        // that stops for prompts keeps a context id, under which the caller resumes it with the prompt values.
        private SaveActionAndContextResponse Run(ExecuteActionRequest request, string contextId)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var attachments = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(_sessionContext.ApplicationID());
            SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(_sessionContext, true, request.Data, request.ActionParams,
                new ExecuteAction(), attachments, request.PromptData ?? new System.Collections.Generic.List<PromptData>());

            var result = JsonConvert.DeserializeObject<SaveActionAndContextResponse>(JsonConvert.SerializeObject(response));
            if (response.promptParams != null && response.promptParams.Count > 0)
                result.ContextId = contextId ?? Guid.NewGuid().ToString("N");
            return result;
        }
    }
}
