/*
 * Exposes two GET endpoints for remote control. They check their query values, ask an
 * IRemoteControl from the shared Autofac container for a token or a remote control URL tied to an
 * epmCore value, and return that string with 200 or an error result.
 */
using Autofac;
using DataLayer;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.RateLimit;
using System;
using System.Web.Http;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public class RemoteControlController : ApiController
    {
        /// <summary>
        /// Resolved for each controller instance from the static container, which is set up during
        /// type initialization before any instance exists.
        /// </summary>
        public IRemoteControl apiRemoteControl = container.Resolve<IRemoteControl>();
        /// <summary>
        /// Static, so GetContainer runs once and every instance shares the container.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// Both deviceName and epmCore must be non-empty, or the action returns ISM_4000 with no
        /// message. An empty token becomes ISM_5000 with the session attached, and exceptions
        /// become ISM_5000 carrying their message.
        /// </summary>
        [HttpGet]
        [Route("api/rest/RemoteControl/GetToken")]
        public IHttpActionResult GetToken(string deviceName, string epmCore)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {

                if (string.IsNullOrEmpty(deviceName))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                if (string.IsNullOrEmpty(epmCore))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                string token = apiRemoteControl.GetToken(sessionContext, deviceName, epmCore);

                if (!string.IsNullOrEmpty(token))
                {
                    return Ok(token);
                }
                else
                {
                    return new CustomExceptionHandler("ISM_5000", new string[] { "empty response from EPM." }, sessionContext).response;
                }
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { ex.Message }, sessionContext).response;
            }
        }

        /// <summary>
        /// Only epmCore is checked before the lookup; an empty URL from the service returns
        /// ISM_5000 without a message.
        /// </summary>
        [HttpGet]
        [Route("api/rest/RemoteControl/GetRemoteControlURL")]
        public IHttpActionResult GetRemoteControlURL(string epmCore)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            if (string.IsNullOrEmpty(epmCore))
            {
                return new CustomExceptionHandler("ISM_4000").response;
            }

            string remoteControlURL = apiRemoteControl.GetRemoteControlURL(sessionContext, epmCore);

            if (!string.IsNullOrEmpty(remoteControlURL))
            {
                return Ok(remoteControlURL);
            }
            else
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

    }
}
