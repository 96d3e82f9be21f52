/*
 * Handles the return leg of an OpenID login. It reads the SSO login parameters, or derives the
 * tenant and Login.aspx when they can't be read, then asks DotNetOpenAuth for the provider's
 * assertion. An authenticated claimed identifier is mapped to a SaaS login, creating a user when
 * none is linked, and the session is authorized, with its cookies copied to the response. Every
 * failure becomes an exception that is logged per request host and turned into a short message.
 * Finally the handler redirects to the return URL, which is kept only if local, appending that
 * message when there is one.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.Web.Services.Protocols;

using DotNetOpenAuth.OpenId.RelyingParty;
using DotNetOpenAuth.OpenId.Extensions.AttributeExchange;

using ServiceManager.Logging;

using DataLayer;
using DataLayer.Security.Sso;

using HEAT.Legacy.Authentication.Sso;
using SaaS.WebUI.Context;
using SaaS.Exceptions;
using System.Runtime.Serialization;

using SaaS.WebUI.Services;

namespace SaaS.WebUI.Handlers.Sso
{
    public partial class OpenIdAuthenticationResultHandler : IHttpHandler
    {
        private const string _errorCode = "OpenIdAuthenticationHandlerError";

        /// <summary>
        /// Key in Exception.Data where ThrowInternalError stores log-only detail; the generic catch
        /// reads it back so the detail reaches the error log but never the redirect URL.
        /// </summary>
        private const string _errorDetailKey = "errorDetails";

        public void ProcessRequest(HttpContext context)
        {
            ProcessOpenIdAuthenticationResponse(context);
        }

        /// <summary>
        /// All outcomes, success or failure, end in the single redirect after the try block, so
        /// nothing is returned and no exception leaves this method except ThreadAbortException and
        /// failures in the redirect code itself.
        /// </summary>
        private void ProcessOpenIdAuthenticationResponse(System.Web.HttpContext context)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(context);

            using (OpenIdRelyingParty relyingParty = new OpenIdRelyingParty(null))
            {
                string externalAuthErrorMessage = null;
                // Starts empty so the redirect code has a value even when an exception happens
                // before the parameters are read; IsLocalUrl accepts an empty string, so it is
                // then kept as is.
                string returnUrl = "";
                char separator;
                try
                {
                    SsoLoginParameters loginParameters = null;

                    // Only null-reference and format failures from Create are swallowed; they
                    // leave loginParameters null, which selects the fallback branch below, while
                    // any other exception goes to the outer catch handlers.
                    try
                    {
                        loginParameters = SsoLoginParameters.Create(httpContext);
                    }
                    catch (System.NullReferenceException) { }
                    catch ( System.FormatException ) { }

                    string appId;
                    string appPath;
                    int timezoneOffset;
                    string providerName;
                    // The UTC default matters only in the fallback branch, which sets every other
                    // local but not this one.
                    string timezoneName = "Etc/UTC";

                    // get the return url
                    if (loginParameters != null)
                    {
                        appId = loginParameters.AppId;
                        appPath = loginParameters.AppPath;
                        returnUrl = loginParameters.ReturnUrl;
                        // ReturnUrl travels base64-encoded UTF-8; a value that is not valid base64
                        // throws FormatException here, and the outer generic catch handles it with
                        // returnUrl still holding the encoded text.
                        if( !string.IsNullOrEmpty(returnUrl) )
                        {
                            returnUrl = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(returnUrl));
                        }
                        timezoneOffset = loginParameters.TimezoneOffset;
                        providerName = loginParameters.AuthInfo.ProviderName;
                        timezoneName = loginParameters.TimezoneName;
                    }
                    else
                    {
                        // Without parameters, the tenant is found from the request URL and the
                        // return URL becomes Login.aspx under the application root, with a slash
                        // added if missing: "/app" becomes "/app/Login.aspx".
                        appId = Management.ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(httpContext.Request));
                        appPath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
                        if (!appPath.EndsWith("/")) { appPath += "/"; }
                        returnUrl = appPath + "Login.aspx";
                        timezoneOffset = 0;
                        providerName = null;
                    }

                    // stage 2 - examine the returned authentication statement.
                    var response = relyingParty.GetResponse();
                    // A null response, or a status not listed in the switch, does nothing here and
                    // ends in the redirect with no error message.
                    if (response != null)
                    {
                        switch (response.Status)
                        {
                            case DotNetOpenAuth.OpenId.RelyingParty.AuthenticationStatus.Authenticated:
                                // The claimed identifier is the external login ID that is matched
                                // against stored OpenID logins.
                                string loginId = response.ClaimedIdentifier.ToString();

                                HEAT.WebUI.Security.Session.AuthStatus authStatus = null;
                                List<DataLayer.HttpCookie> sendCookies = new List<DataLayer.HttpCookie>();

                                FetchResponse fetchResponse = response.GetExtension<FetchResponse>();
                                // GetAttributeValue returns null when the provider sent no
                                // attribute-exchange data or no email value.
                                string email = GetAttributeValue(fetchResponse, "http://axschema.org/contact/email");
                                // A SaaS login ID in the parameters means the login was started
                                // for a known user, so the lookup by external identifier is
                                // skipped.
                                string saasLoginId = loginParameters?.SaaSLoginId;
                                SsoLogin ssoLogin = null;

                                // find out the Heat username for this login Identifier.
                                if (string.IsNullOrEmpty(saasLoginId))
                                {
                                    KeyValuePair<string,SsoLogin> kvp = Management.ManagementInstance.GetSaaSLoginFromExternalLogin(appId, loginId, ExternalAuthenticationType.OpenID, email, providerName);
                                    // A null key means no SaaS login is linked to this OpenID
                                    // identifier yet.
                                    if (kvp.Key == null)
                                    {
                                        // No profile is linked yet; create one unless a profile
                                        // with this email address already exists.
                                        SessionContext userContext = new SessionContext(Management.ManagementInstance.AuthenticateAPI(appId, true), httpContext);
                                        if (new IdentityStore(userContext).Exists && ExternalEmailFromOpenId(userContext, email))
                                        {
                                            var mess = "OpenId authentication failed for username {0} (ignored); reason is email address already exists.";
                                            new LogAccess().LogWarn(SubSystemID.REMOTE_SITES, LoggingContext.FromParameters(appId, saasLoginId, null, (string)null), new DataLayer.Security.ValidateSessionException(DataLayer.Security.AuthenticationStatus.UserAlreadyAssociatedWithOpenID), string.Format(mess, saasLoginId), null);
                                            // Thrown inside the try, so the generic catch turns it
                                            // into the user message "Access denied" in the
                                            // redirect.
                                            throw new Exception(S._S("Access denied"));
                                        }

                                        // After creating the user the mapping is looked up again;
                                        // if it still has no key, ssoLogin stays null and the
                                        // request ends at the access-denied branch below.
                                        CreateUserFromOpenIdResponse(fetchResponse, appId, providerName, loginId);

                                        kvp = Management.ManagementInstance.GetSaaSLoginFromExternalLogin(appId, loginId, ExternalAuthenticationType.OpenID, email, providerName);
                                        if (kvp.Key != null)
                                        {
                                            saasLoginId = kvp.Key;
                                            ssoLogin = kvp.Value;
                                        }
                                    }
                                    else
                                    {
                                        saasLoginId = kvp.Key;
                                        ssoLogin = kvp.Value;
                                    }
                                }
                                else
                                {
                                    // Array.Find returns the user's first OpenID login whose
                                    // stored ID equals the claimed one when compared as URIs, or
                                    // null when none matches.
                                    ssoLogin = Array.Find(Management.ManagementInstance.GetUserExternalLogins(appId, saasLoginId, ExternalAuthenticationType.OpenID), ai => SsoLoginController.CompareStringsAsUri(ai.LoginId, loginId));
                                }
                                                                
                                // Authorization is attempted only when a matching external login
                                // was found; otherwise authStatus stays null.
                                if (ssoLogin != null)
                                {
                                    try
                                    {
                                        // AuthorizeExternal fills sendCookies with the session
                                        // cookies that are copied to the response below.
                                        authStatus = SessionController.AuthorizeExternal(
                                            saasLoginId, appId, timezoneOffset, timezoneName, new HttpContextWrapper(context), sendCookies,appPath, ssoLogin,null, loginParameters?.SaaSRole);
                                    }
                                    catch (DataLayer.Security.ValidateSessionException ex)
                                    {
                                        string reason = ex.ExceptionReason.ToString();
                                        var mess = "OpenId authentication failed for username {0} (ignored); reason is {1}.";
                                        new LogAccess().LogWarn(SubSystemID.REMOTE_SITES, LoggingContext.FromParameters(appId, saasLoginId, null, (string)null), ex, string.Format(mess, saasLoginId, reason), null);
                                        // Rethrown after the warning, so the outer handlers still
                                        // log it and add its message to the redirect.
                                        throw;
                                    }
                                }

                                // Cookies are sent only for an authorized result; anything else
                                // gives the user "Access denied" and keeps the claimed identifier
                                // in the log detail only.
                                if (authStatus != null && authStatus.Authorized)
                                {
                                    foreach (var cookie in sendCookies)
                                    {
                                        // Each cookie is converted from the DataLayer type to the
                                        // System.Web type before it is added.
                                        context.Response.Cookies.Add(ContextConverter.Convert(cookie));
                                    }
                                }
                                else
                                {
                                    ThrowInternalError(S._S("Access denied"), S._S("No OpenID profile for '{0}'", loginId));
                                }
                                break;
                            case DotNetOpenAuth.OpenId.RelyingParty.AuthenticationStatus.Canceled:
                                // The exception's text becomes the message shown on the login
                                // page.
                                throw new Exception(S._S("Cancelled at OpenID provider"));
                            case DotNetOpenAuth.OpenId.RelyingParty.AuthenticationStatus.Failed:
                                // The provider's exception text, when present, goes only into the
                                // internal detail, not into the user message.
                                string exceptionDetails = "";
                                if (response.Exception != null)
                                {
                                    exceptionDetails = " Exception: " + response.Exception.ToString();
                                }
                                ThrowInternalError(S._S("Access denied"), "OpenId returned 'Failed' status." + exceptionDetails);
                                break;
                        }
                    }
                }
                catch (System.Threading.ThreadAbortException) { throw; }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    // must have been a fault from tenant resolution - pass user-safe detail messages on.
                    externalAuthErrorMessage = ex.Message;
                    // Keeps only the first line and drops the "TypeName:" prefix;
                    // "System.Web.Services.Protocols.SoapException: Unknown tenant\n at X" becomes
                    // " Unknown tenant", leading space included.
                    var clazz = ex.GetType().FullName + ":";
                    if (externalAuthErrorMessage.StartsWith(clazz))
                    {
                        externalAuthErrorMessage = externalAuthErrorMessage.Substring(clazz.Length);
                    }

                    int crlf = externalAuthErrorMessage.IndexOf("\n");
                    // A message whose first character is the newline (index 0) is kept whole.
                    if( crlf > 0 )
                    {
                        externalAuthErrorMessage = externalAuthErrorMessage.Substring(0, crlf);
                    }

                    OpenIdAuthenticationHandlerException oiex = new OpenIdAuthenticationHandlerException(S._E("OpenId authentication exception."), ex);
                    DataLayer.Security.Sso.SsoErrorLog.ErrorFormat(UrlResolver.GetClientRequestUrl(httpContext.Request).Host, oiex, ex.Message);
                }
                catch (Exception ex)
                {
                    // The user sees the exception's own message, shortened to 100 characters
                    // below.
                    externalAuthErrorMessage = ex.Message;
                    OpenIdAuthenticationHandlerException oiex = new OpenIdAuthenticationHandlerException(S._E("OpenId authentication exception."), ex);
                    string errorDetail = ex.Message;
                    if (ex.Data.Contains(_errorDetailKey))
                    {
                        // For ThrowInternalError("Access denied", "No OpenID profile for 'x'") the
                        // logged detail is "No OpenID profile for 'x'", a new line, then "Access
                        // denied".
                        errorDetail = ex.Data[_errorDetailKey]?.ToString() + Environment.NewLine + errorDetail;
                    }
                    DataLayer.Security.Sso.SsoErrorLog.ErrorFormat(UrlResolver.GetClientRequestUrl(httpContext.Request).Host, oiex, errorDetail);
                }

                // throw our redirect back to our login page -- which will note the error, and we also have the error in the system log.
                if (!IsLocalUrl(returnUrl, UrlResolver.GetClientRequestUrl(httpContext.Request)))
                {
                    string localPath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
                    if (!localPath.EndsWith("/")) { localPath += "/"; }
                    returnUrl = localPath + "Login.aspx";
                }
                // Appends with '&' when the URL already has a query string, so "/Login.aspx?x=1"
                // gets "&message=...".
                separator = returnUrl.Contains("?") ? '&' : '?';
                if (!string.IsNullOrEmpty(externalAuthErrorMessage))
                {
                    // limit query string length.
                    if (externalAuthErrorMessage.Length > 100) { externalAuthErrorMessage = externalAuthErrorMessage.Substring(0, 100); }
                    returnUrl += separator + "message=" + context.Server.UrlEncode(externalAuthErrorMessage);
                }
                // endResponse false ends the request without a ThreadAbortException; the final URL
                // is produced by SamlUtils.RedirectToLoginPage from returnUrl.
                context.Response.Redirect(SamlUtils.RedirectToLoginPage(httpContext, returnUrl, false), false);
            }
        }

        /// <summary>
        /// Returns the first value of the named attribute, or null when the response, its attribute
        /// list, the attribute or any value is missing.
        /// </summary>
        private static string GetAttributeValue(FetchResponse response, string attributeName)
        {
            AttributeValues parentAttr = null;
            if (response != null && response.Attributes != null && response.Attributes.Contains(attributeName))
            {
                parentAttr = response.Attributes[attributeName];
            }
            string value = null;
            if (parentAttr != null && parentAttr.Values.Count > 0)
            {
                value = parentAttr.Values[0];
            }

            return value;
        }

        private static bool IsLocalUrl(string url, Uri requestUrl)
        {
            if (string.IsNullOrEmpty(url)) { return true; }
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && !url.StartsWith("/"))
            {
                return (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(absolute.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase);
            }
            return !url.StartsWith("//") && !url.StartsWith("/\\") && !url.StartsWith("\\");
        }

        /// <summary>
        /// Always throws: the user-facing message is the exception text, and the internal details
        /// ride along in Data for the log.
        /// </summary>
        private static void ThrowInternalError(string userMessage, string internalDetails)
        {
            Exception ex = new Exception(userMessage);
            ex.Data[_errorDetailKey] = internalDetails;
            throw ex;
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    #region OpenIdAuthenticationHandlerException

    /// <summary>
    /// Wraps the failure with a localized message for SsoErrorLog; the protected constructor
    /// supports the standard serialization pattern that [Serializable] exceptions need.
    /// </summary>
    [Serializable]
    public class OpenIdAuthenticationHandlerException : ExceptionBase
    {
        public OpenIdAuthenticationHandlerException() { }
        public OpenIdAuthenticationHandlerException(SaaS.Shared.ExceptionMessage message) : base(message) { }
        public OpenIdAuthenticationHandlerException(SaaS.Shared.ExceptionMessage message, Exception inner) : base(message, inner) { }
        protected OpenIdAuthenticationHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    #endregion
}
