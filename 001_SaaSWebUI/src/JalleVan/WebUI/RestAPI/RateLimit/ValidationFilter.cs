/*
 * Web API action filter that, when rate limiting is enabled, checks the caller's IP against the
 * session and then counts the call against the session's limit. Setting actionContext.Response
 * stops the action and returns that response instead. The response is 400 when the limit is
 * reached and 403 for an IP that fails the check.
 */
using DataLayer;
using Jallevan.Shared.Extensions;
using JalleVan.Shared.Extensions;
using JalleVan.WebUI.LogHelper;
using JalleVan.WebUI.Services;
using ServiceManager.Logging;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using SaaS.WebUI.Services;
using ContextConst = SaaS.WebUI.ContextConst;
using static SaaS.Shared.Extensions.StringExtensions;

namespace JalleVan.WebUI.RestAPI.RateLimit
{
    public class ValidationFilter : ActionFilterAttribute
    {
        public ValidationFilter()
        {

        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (ApiHitCounter.Instance.GetEnableApiRateLimit())
            {
                var sessionContext = (ISessionContext)actionContext.Request.Properties[ContextConst.SessionContext];
                var userKey = sessionContext?.SessionId();
                // Without a session context or a non-blank session id, the request is neither
                // counted nor blocked.
                if ((sessionContext != null) && (!userKey.IsNullOrWhiteSpace()))
                {
                    if (ServiceAPICommon.IsValidIP(sessionContext,HttpContext.Current.Request))
                    {
                        var userValidation = ApiRateLimitDecision.Decide(userKey);

                        // Only allowed calls are counted, so rejected calls do not raise the count
                        // further.
                        if (userValidation)
                        {
                            ApiHitCounter.Instance.Increment(userKey);
                        }
                        else
                        {
                            actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Api rate limits exceeded for this interval");
                        }
                    }
                    else
                    {
                        // The refused address is logged against the session's application before
                        // the 403 is returned.
                        new LogAccess().LogError("APP-ODA-05404", SubSystemIds.WebMainWorkbench, new LoggingContext(sessionContext.ApplicationID()), " IP " + HttpContext.Current.Request.UserHostAddress + " is forbidden to access!!", null);

                        actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden, "You Don't Have Permission to Access the API.");
                    }
                }
            }
        }
    }
}
