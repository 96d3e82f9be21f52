using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ServiceRequestController
    {
        /// <summary>
        /// The active workflows with a service request trigger that apply to the request.
        /// </summary>
        private static List<WorkFlowItem> GetSRWorkFlows(string requestRecId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stores the selected values of an enhanced list parameter of a submitted request.
        /// </summary>
        private static void updateList(string requestRecId, string customerLocation, string subscriptionRecId, string listParameterRecId,
            List<string> values, bool selectAll, bool isDraft, int page, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }
    }
}
