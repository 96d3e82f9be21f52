/*
 * Message handler that guards REST endpoints before a request reaches the rest of the pipeline.
 * OPTIONS requests are answered here with 200 and never passed on, provided SecurityController
 * accepts the Origin for the request's host; otherwise an ISM_4001 error response is thrown. Any
 * other request whose URI contains api/rest, except the login path, needs a session context from
 * the data source provider that is not anonymous. Error responses are built synchronously from
 * CustomExceptionHandler and raised as HttpResponseException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Odata.DataSource;
using DataLayer;
using System.Web.Http;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using Autofac;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public class ApiAuthenticationHandler : DelegatingHandler
    {
        private IDataSourceProvider dataSourceProvider;
        /// <summary>
        /// The provider is resolved from the static container when the handler is constructed,
        /// because handlers are not built through constructor injection.
        /// </summary>
        public ApiAuthenticationHandler() 
        {
            // HttpClient doesn't support constructor injection
            dataSourceProvider = container.Resolve<IDataSourceProvider>();

        }
        public static IContainer container = IoCBuilder.GetContainer();
        /// <summary>
        /// Authentication Handler to verify the requests sent to all the endpoints 
        /// other than the endpoints in PassAuthorizationUrls
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if(request.Method == HttpMethod.Options)
            {
                System.Collections.Generic.IEnumerable<string> originValues;
                // With no Origin header, origin is null and the decision is left to
                // IsOriginAllowed.
                var origin = request.Headers.TryGetValues("Origin", out originValues) ? originValues.FirstOrDefault() : null;
                if (Services.SecurityController.IsOriginAllowed(request.RequestUri?.Authority, origin))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    throw new HttpResponseException(new CustomExceptionHandler("ISM_4001").response.ExecuteAsync(CancellationToken.None).Result);
                }
            }

            // The area check lowercases the whole absolute URI, query string included. The login
            // exemption compares the lowercased path with trailing slashes trimmed, so
            // /API/Rest/Authentication/Login/ is also exempt.
            if (request.RequestUri.AbsoluteUri.ToLower().Contains("api/rest") && !request.RequestUri.AbsolutePath.ToLower().TrimEnd('/').EndsWith("api/rest/authentication/login"))
            {
                ISessionContext sessionContext = dataSourceProvider.GetSessionContextFromRequest(request);
                if (sessionContext == null)
                {
                    throw new HttpResponseException(new CustomExceptionHandler("ISM_4001").response.ExecuteAsync(CancellationToken.None).Result);
                }
                else if(dataSourceProvider.IsAnonymousUser(sessionContext))
                {
                    // The explanation string is placed in the inputError field of the response
                    // body.
                    throw new HttpResponseException(new CustomExceptionHandler("ISM_4003", new string[] {"Anonymous user can't access Rest Api"}).response.ExecuteAsync(CancellationToken.None).Result);
                }
            }
           
            var response = await base.SendAsync(request, cancellationToken);
            return response;
        }

        /// <summary>
        /// Ignore authorization in the endpoints in this collection
        /// </summary>
        public static string[] PassAuthorizationUrls = new string[]{"api/rest/authentication/login"};
    }
}
