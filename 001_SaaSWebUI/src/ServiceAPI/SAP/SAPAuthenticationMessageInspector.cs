/*
 * Authenticates each incoming call with HTTP Basic credentials and prepares the per-call state
 * that the service methods read back. AfterReceiveRequest parses the Authorization header,
 * authenticates the user through the config service, requires an API key, opens a tenant session
 * context and loads the SAPConfiguration. It stores these under SAPIdentityData, SessionContext
 * and SAPConfig in the current operation's incoming message properties. Any failure on that path
 * is rethrown as a FaultException with the original message. The reply and client-side hooks do
 * nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Modularization;
using Microsoft.AspNetCore.Http;
using SaaS.Shared.Extensions;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class SAPAuthenticationMessageInspector : IClientMessageInspector, IDispatchMessageInspector
    {
        private IConfigServiceAPI ConfigServiceApi
        {
            // Resolved from the service factory on every access rather than cached.
            get { return ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>(); }
        }

        #region IDispatchMessageInspector Members

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Without message properties there is no HTTP request property to read credentials
            // from, so the call is rejected before any lookup.
            if (request.Properties == null || request.Properties.Count == 0)
            {
                throw new FaultException(S._S("Invalid request"));
            }

            var httpRequest = request.Properties["httpRequest"] as HttpRequestMessageProperty;
            if (httpRequest == null)
            {
                throw new FaultException(S._S("Invalid request"));
            }

            SAPIdentityData integrationData = null;
            try
            {
                //Set the SAP credentials
                AuthCredentials authCredentials;
                // A missing or non-Basic header makes the parser return false. The FaultException
                // thrown for that case is caught below and rethrown with the same message.
                if (ParseBasicAuthCredentials(httpRequest, out authCredentials))
                {
                    integrationData = ConfigServiceApi.AuthenticateSAPUser(authCredentials.UserId, authCredentials.Password);
                }
                else
                {
                    throw new FaultException(S._S("Web Service requires basic authentication credentials"));
                }

                if (integrationData.ApiKey.IsNullOrEmpty())
                {
                    throw new FaultException(S._S("Connection failed, missing API Key"));
                }

                // These keys must match the ones SAPIntegrationService reads. Add throws if the
                // key is already present in this message's properties.
                OperationContext.Current.IncomingMessageProperties.Add("SAPIdentityData", integrationData);

                SessionContext sessionContext = CreateSessionContext(integrationData);
                OperationContext.Current.IncomingMessageProperties.Add("SessionContext", sessionContext);

                SAPConfiguration sapConfiguration = SAPConfigController.GetSAPConfiguration(sessionContext);
                if (sapConfiguration == null)
                {
                    // A plain Exception here still reaches the caller as a FaultException through
                    // the catch block.
                    throw new Exception(S._S("Missing SAP Configuration"));
                }

                OperationContext.Current.IncomingMessageProperties.Add("SAPConfig", sapConfiguration);
            }
            catch (Exception e)
            {
                throw new FaultException(e.Message);
            }

            return null;
        }

        private SessionContext CreateSessionContext(SAPIdentityData integrationData)
        {
            // Authenticates a second time, with the API key and tenant URL from the identity data
            // and the other arguments empty, to obtain the tenant's connection details and session
            // id.
            TenantDbAuth tenantDbAuth = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateWithAPIKeyAndUser(
                integrationData.ApiKey, string.Empty, string.Empty, integrationData.TenantUrl, string.Empty, string.Empty);

            ConnectionParams dbConnectionString = new ConnectionParams(tenantDbAuth.ProviderName, tenantDbAuth.ConnectionString, tenantDbAuth.UseServerTimeZone, tenantDbAuth.TenantId);
            // The database is attached under this tenant and session id before SessionInfo.Get
            // looks up the same pair.
            ODB.AttachDatabase(tenantDbAuth.TenantId, tenantDbAuth.SessionId, dbConnectionString, true);
            var httpContext = Context.ContextConverter.Convert(System.Web.HttpContext.Current);

            return new SessionContext(SessionInfo.Get(tenantDbAuth.TenantId, tenantDbAuth.SessionId), httpContext);
        }

        private bool ParseBasicAuthCredentials(HttpRequestMessageProperty properties, out AuthCredentials credentials)
        {
            bool credentialsFound = true;
            credentials = new AuthCredentials();
            string authorizationHeader = properties.Headers["Authorization"];
            // The header only has to contain "Basic" somewhere, ignoring case; the token used is
            // the text after the first space.
            if (authorizationHeader != null && authorizationHeader.IndexOf("Basic", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                // Invalid Base64, or a header with no space, throws here; inside
                // AfterReceiveRequest that surfaces as a FaultException.
                byte[] bytesUserPass = Convert.FromBase64String(authorizationHeader.Split(' ')[1]);
                // Splitting into at most two parts keeps any further colons in the password:
                // "user1:pa:ss" gives UserId "user1" and Password "pa:ss".
                string[] userpass = Encoding.UTF8.GetString(bytesUserPass).Split(new[] { ':' }, 2);

                // Decoded text without a colon yields one part and counts as no credentials.
                if (userpass.Length == 2)
                {
                    credentials = new AuthCredentials
                                      {
                                          UserId = userpass[0],
                                          Password = userpass[1],
                                      };
                }
                else
                {
                    credentialsFound = false;
                }
            }
            else
            {
                credentialsFound = false;
            }
            return credentialsFound;
        }

        private class AuthCredentials
        {
            public string UserId { get; set; }
            public string Password { get; set; }
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {

        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {

        }
        #endregion

        #region IClientMessageInspector

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }

        #endregion
    }
}
