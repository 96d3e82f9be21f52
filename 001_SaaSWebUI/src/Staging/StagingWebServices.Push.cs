using System;
using DataLayer;

namespace SaaS.WebUI.Staging
{
    public partial class StagingWebServices
    {
        public void PushStagingToProduction(ISessionContext tenantSessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
