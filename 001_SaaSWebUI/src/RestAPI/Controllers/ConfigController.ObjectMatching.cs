using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ConfigController
    {
        /// <summary>
        /// The search sources of the named object matching definition of the request's tenant.
        /// </summary>
        private List<SearchSource> GetObjectMatching(string objectMatchingName, IConnection connection)
        {
            var context = Request.Properties[ContextConst.SessionContext] as ISessionContext;
            var objectMatching = ObjectMatchingController.GetObjectMatchingByName(objectMatchingName, context, null, null);
            return objectMatching?.SearchSources ?? new List<SearchSource>();
        }
    }
}
