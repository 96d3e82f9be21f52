/*
 * Returns one page of the subscription-list templates: TotalCount is the full list size, and
 * Templates is the slice after skipping start and taking up to limit items.
 */
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class SDAServiceRequestController
    {
        public static TemplatesPagingObject GetTemplates(string query, string orgUnitRecId, int limit, int start, ISessionContext sessionContext)
        {
            var all = ServiceReqTemplateController.GetSubscriptionsList(null, query, 0, sessionContext, string.IsNullOrEmpty(orgUnitRecId) ? null : orgUnitRecId, null, null, true);
            var result = new TemplatesPagingObject { TotalCount = all.Count };
            // A negative start counts as 0, and a limit of 0 or less takes every remaining item;
            // 25 templates with start 20 and limit 10 give 5 templates and a TotalCount of 25.
            var page = all.Skip(start < 0 ? 0 : start);
            result.Templates = (limit > 0 ? page.Take(limit) : page).ToList();
            return result;
        }
    }
}
