using System;
using DataLayer;
using SaaS.WebUI.Action;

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
            throw new NotImplementedException();
        }

        public SaveActionAndContextResponse ResumeExecution(ExecuteActionRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
