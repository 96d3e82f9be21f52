/*
 * Turns an incoming OData Web API request into an authenticated session and the EDM model for the
 * data source named in its URL. GetSessionContextFromRequest finds the session key in the
 * Authorization header or in cookies, asks the authentication context for the session, and caches
 * the result in the request properties. GetEdmModel uses that session, rejects anonymous users,
 * cuts the OData path off the request URI with RemoveODataPath, and derives a data source name
 * with GetDataSourceFromSegments. It then asks the EDM provider for the model and stores the name
 * under "ODataDataSource". Dependencies come from a static Autofac container unless they are
 * passed to the two-argument constructor.
 */
using System.Linq;
using System.Net.Http;
using Autofac;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.CentralConfig.Contract;
using ServiceManager.DataLayer;
using ServiceManager.EDM.Interfaces;
using ServiceManager.Logging;
using CentralConfig.Contract;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Odata.DataSource
{
    /// <summary>
    /// Datasource  provider
    /// </summary>
    public class DataSourceProvider : IDataSourceProvider
    {
        /// <summary>
        /// Authentication context property
        /// </summary>
        public IAuthenticationContext authenticationContext;
        /// <summary>
        /// Edm provider property
        /// </summary>
        public IEdmProvider edmProvider;

        /// <summary>
        /// Register container for dependency injection
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Datasource provider constructor
        /// </summary>
        public DataSourceProvider()
        {
            // Both dependencies come from the container that all instances of this class share.
            authenticationContext = container.Resolve<IAuthenticationContext>();
            edmProvider = container.Resolve<IEdmProvider>();
        }

        /// <summary>
        /// Datasource provider constructor
        /// </summary>
        /// <param name="mockAuthenticationHelper"></param>
        /// <param name="mockEdmProvider"></param>
        public DataSourceProvider(IAuthenticationContext mockAuthenticationHelper, IEdmProvider mockEdmProvider)
        {
            // Nothing here is null-checked, so a null argument only fails later, on first use.
            authenticationContext = mockAuthenticationHelper;
            edmProvider = mockEdmProvider;
        }

        /// <summary>
        /// Get EdmModel
        /// </summary>
        /// <param name="request"></param>
        public Microsoft.OData.Edm.IEdmModel GetEdmModel(System.Net.Http.HttpRequestMessage request)
        {
            // A null request yields a null model rather than an exception.
            if (request == null)
            {
                return null;
            }

            // A null result means no usable key was found or authentication failed, and the else
            // branch below then throws an ISM_4001 response.
            var sessionContext = GetSessionContextFromRequest(request);
            if (sessionContext != null)
            {
                // The anonymous check runs before any model lookup, so an anonymous session gets
                // an ISM_4003 response even when the path is valid.
                if (IsAnonymousUser(sessionContext))
                {
                    throw new System.Web.Http.HttpResponseException(new Handlers.CustomExceptionHandler("ISM_4003", new[] { "Anonymous user can't access Rest Api" }).response.ExecuteAsync(System.Threading.CancellationToken.None).Result);
                }
                try
                {
                    var serviceRoot = request.RequestUri.GetLeftPart(System.UriPartial.Path);
                    var matchedValues = global::JalleVan.WebUI.RestAPI.Odata.ODataPathRouteConstraintEx.Current;
                    // If the route constraint has no current match or no ODataPath value, the
                    // method falls through to the final return null.
                    if (matchedValues != null)
                    {
                        matchedValues.Values.TryGetValue(Microsoft.AspNet.OData.Routing.ODataRouteConstants.ODataPath, out object oDataPathValue);
                        if (oDataPathValue != null)
                        {
                            serviceRoot = RemoveODataPath(serviceRoot, oDataPathValue as string);
                            var edmdataSourceName = GetDataSourceFromSegments(serviceRoot, System.Convert.ToString(oDataPathValue));
                            var model = edmProvider.GetEdmModelFromSessionContext(edmdataSourceName, sessionContext);

                            // add the ODataDataSource to request property for later use
                            if (model != null)
                            {
                                // The indexer overwrites any existing entry, and the name is
                                // stored only when a model was found.
                                request.Properties["ODataDataSource"] = edmdataSourceName;
                            }

                            return model;
                        }
                    }
                }
                catch (Handlers.CustomExceptionHandler)
                {
                    // A CustomExceptionHandler raised while building the model is reported to the
                    // client as an invalid authentication token (ISM_4001).
                    throw new System.Web.Http.HttpResponseException(new Handlers.CustomExceptionHandler("ISM_4001", new[] { "Invalid Authentication token" }, sessionContext).response.ExecuteAsync(System.Threading.CancellationToken.None).Result);
                }
                catch (System.Exception ex)
                {
                    // Any other failure, including an InvalidOperationException from
                    // RemoveODataPath, is logged and swallowed, so the caller receives null.
                    new LogAccess().LogError("APP-ODA-05350", SubSystemID.RESTAPI, new LoggingContext(sessionContext.ApplicationID()), ex, "DataSourceProvider- Exception found at GetEdmModel");
                }
            }
            else
            {
                throw new System.Web.Http.HttpResponseException(new Handlers.CustomExceptionHandler("ISM_4001", sessionContext).response.ExecuteAsync(System.Threading.CancellationToken.None).Result);
            }
            return null;
        }

        /// <summary>
        /// Get Data Source From Segments
        /// </summary>
        /// <param name="serviceRoot"></param>
        /// <param name="odataPath"></param>
        private static string GetDataSourceFromSegments(string serviceRoot, string odataPath)
        {
            // A null or empty path gives null, while an unusable segment further down gives
            // string.Empty.
            if (string.IsNullOrEmpty(odataPath))
            {
                return null;
            }

            int pos;
            string dataSource = string.Empty;
            // Eg: $metadata
            if (odataPath.StartsWith("$metadata", System.StringComparison.OrdinalIgnoreCase))
            {
                // If '/' is at end we need to Ignore it
                if (string.IsNullOrEmpty(serviceRoot))
                {
                    return null;
                }

                int notIgnoreChar = serviceRoot[serviceRoot.Length - 1] == '/' ? 1 : 0;
                pos = serviceRoot.LastIndexOf('/', serviceRoot.Length - 1 - notIgnoreChar);
                dataSource = pos >= 0 ? serviceRoot.Substring(pos + 1, serviceRoot.Length - pos - 1 - notIgnoreChar) : "";
            }
            // Eg: Ticket('0df8b32f29994f37cfbc818b5f09ee92')
            else
            {
                // Only get the entity name
                int posParentheses = odataPath.IndexOf('(');
                // The entity name ends at the first '(' or '/', whichever comes first:
                // "Tickets('7')/Notes" gives "Tickets", and "Users" with neither gives "Users".
                pos = odataPath.IndexOf('/');
                if (posParentheses >= 0)
                {
                    if (pos < 0 || posParentheses < pos)
                    {
                        pos = posParentheses;
                    }
                }

                dataSource = pos >= 0 ? odataPath.Substring(0, pos) : odataPath;
            }

            // if odata segment does not end with s, return empty.
            if (string.IsNullOrWhiteSpace(dataSource) || !dataSource.ToLower().EndsWith("s"))
            {
                return string.Empty;
            }

            // Drops the final letter, so "Tickets" becomes "Ticket".
            return dataSource.Remove(dataSource.Length - 1);
        }

        /// <summary>
        /// Get Session Context
        /// </summary>
        /// <param name="sessionKey"></param>
        public ISessionContext GetSessionContext(string sessionKey)
        {
            // An empty key skips the authentication call, and unlike GetSessionContextFromRequest
            // the result is not cached anywhere.
            return string.IsNullOrEmpty(sessionKey) ? null : authenticationContext.GetSessionContext(sessionKey);
        }

        /// <summary>
        /// Get Session key
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <returns></returns>
        private static string GetSessionKey(System.Net.Http.HttpRequestMessage httpRequest)
        {
            string resultToken = string.Empty;
            // When the Authorization header is present it wins outright, and cookies and the CSRF
            // check are only looked at when it is absent.
            if (httpRequest.Headers.Contains("Authorization"))
            {
                string authenticationValue = (httpRequest.Headers.GetValues("Authorization")).FirstOrDefault();
                // The prefix test is case-sensitive, so a lowercase "bearer" value takes the else
                // branch and is used verbatim as the key.
                if (authenticationValue.StartsWith("Bearer"))
                {
                    string tenantid = SaaS.WebUI.Management.ManagementInstance.GetId(httpRequest.RequestUri);
                    try
                    {
                        System.Security.Claims.ClaimsPrincipal principals;
                        var sessionInfo = SaaS.WebUI.IdentityServer.OIDCHelper.ValidateBearerToken(authenticationValue, tenantid, out principals);
                        // The key has the form "TenantId#SessionId", and any validation failure
                        // returns null so no session is found.
                        resultToken = sessionInfo.TenantId + "#" + sessionInfo.SessionId;
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    resultToken = authenticationValue;
                }
            }
            else
            {
                var cookies = httpRequest.Headers.GetCookies().SelectMany(s => s.Cookies);

                //Check csrf token
                if (ValidateSessionAndCsrfToken() != null)
                {
                    return null;
                }

                if (cookies != null && cookies.Any())
                {
                    // A SID cookie takes precedence over the OIDC cookie when both are present.
                    var cookie = cookies.Where(s => s.Name.Equals(ContextConst.SidCookie)).FirstOrDefault();
                    if (cookie != null)
                    {
                        resultToken = cookie.Value; //platform (mobile) uses SID cookie
                    }
                    else
                    {
                        var oidc = cookies.Where(s => s.Name.Equals(".AspNet.Cookies")).FirstOrDefault();
                        if (oidc != null)
                        {
                            // For the OIDC cookie the key comes from a session context already
                            // stored in HttpContext items, and is null if none is there.
                            ISessionContext sessionContext = System.Web.HttpContext.Current.Items[ContextConst.SessionContext] as ISessionContext;
                            resultToken = sessionContext?.SessionKey();
                        }
                    }
                }
            }

            // The result is string.Empty when there is no header and no recognized cookie, which
            // the caller treats the same as null.
            return resultToken;
        }

        /// <summary>
        /// Verify token and session
        /// </summary>
        /// <returns></returns>
        private static System.Web.Http.IHttpActionResult ValidateSessionAndCsrfToken()
        {
            // Only null versus non-null matters here; any result from DoAuth is replaced by a
            // generic ISM_4001 response.
            var httpResult = SaaS.WebUI.Services.SecurityController.DoAuth(System.Web.HttpContext.Current, false, null);
            if (httpResult != null)
            {
                return new Handlers.CustomExceptionHandler("ISM_4001", new[] { "Invalid Authentication token" }).response;
            }

            return null;
        }

        /// <summary>
        /// Method to get SessionContext from the request
        /// </summary>
        /// <param name="httpRequest">HTTPRequestMessage</param>
        public ISessionContext GetSessionContextFromRequest(System.Net.Http.HttpRequestMessage httpRequest)
        {

            // check if the session context was already set. If yes, no need to call auth service again
            if (httpRequest.Properties.TryGetValue(ContextConst.SessionContext, out object SessionContext) && SessionContext is ISessionContext sessionContext)
            {
                // A cached context lets the authorization filter and GetEdmModel share one
                // authentication per request.
                return sessionContext;
            }

            // call authentication helper
            var sessionKey = GetSessionKey(httpRequest);
            // A null, empty or whitespace key returns null without calling the authentication
            // service.
            if (!string.IsNullOrWhiteSpace(sessionKey))
            {
                // Actual authenticate step
                var tenantSessionContext = authenticationContext.GetSessionContext(sessionKey);
                if (tenantSessionContext != null)
                {

                    // add the session to request for later use
                    httpRequest.Properties.Add(ContextConst.SessionContext, tenantSessionContext);
                    // Only successful lookups are cached, so a failed one is retried on every call
                    // for the same request.
                    return tenantSessionContext;
                }
            }

            return null;
        }

        /// <summary>
        /// Remove odata path from uri string
        /// </summary>
        /// <param name="uriString"></param>
        /// <param name="oDataPathString"></param>
        /// <returns>uri string</returns>
        public static string RemoveODataPath(string uriString, string oDataPathString)
        {
            int pos = uriString.Length - oDataPathString.Length - 1;
            // A URI that is not longer than the path plus one character cannot contain it, so the
            // method throws.
            if (pos <= 0)
            {
                throw new System.InvalidOperationException(string.Format("Request Uri Is Too Short For ODataPath. the Uri is {0}, and the OData path is {1}.", uriString, oDataPathString));
            }

            string resultString = uriString.Substring(0, pos + 1);
            if (System.String.Equals(uriString.Substring(pos + 1), oDataPathString, System.StringComparison.Ordinal))
            {
                return resultString;
            }

            // When the literal tail differs, for example because the URI is percent-encoded, the
            // loop walks back through '/' or escaped-slash positions and compares the unescaped
            // tail each time.
            do
            {
                int slashPos = resultString.LastIndexOf('/', pos - 1);
                int escapedSlashPos = resultString.LastIndexOf(
                    Odata.Infrastructure.ODataConstants._escapedSlash,
                    pos - 1,
                    System.StringComparison.OrdinalIgnoreCase);
                if (slashPos > escapedSlashPos)
                {
                    pos = slashPos;
                }
                else if (escapedSlashPos >= 0)
                {
                    // pos is set two characters past the start of the escaped-slash marker, so the
                    // compared tail begins after it.
                    pos = escapedSlashPos + 2;
                }
                else
                {
                    throw new System.InvalidOperationException(string.Format("The OData path is not found. The Uri is {0}, and the OData path is {1}.", uriString, oDataPathString));
                }

                resultString = uriString.Substring(0, pos + 1);

                if (System.String.Equals(
                    System.Uri.UnescapeDataString(uriString.Substring(pos + 1)),
                    oDataPathString,
                    System.StringComparison.Ordinal))
                {
                    return resultString;
                }
            }
            while (pos != 0);

            // Reaching the start of the URI with no match throws, and GetEdmModel logs that
            // exception and returns null.
            throw new System.InvalidOperationException(string.Format("The OData path is not found. The Uri is {0}, and the OData path is {1}.", uriString, oDataPathString));
        }

        /// <summary>
        /// Check if user is Anonymous User
        /// </summary>
        /// <param name="sessionContext">Session Context</param>
        /// <returns></returns>
        public virtual bool IsAnonymousUser(ISessionContext sessionContext)
        {
            TenantConfig tenantConfig = SaaS.WebUI.Management.ManagementInstance.GetConfiguration(sessionContext.ApplicationID());
            // A session counts as anonymous only when the tenant allows anonymous access and its
            // login ID equals the configured anonymous login ID.
            return tenantConfig.AnonymousAccess && tenantConfig.AnonymousLoginID == sessionContext.LoginID();
        }
    }
}
