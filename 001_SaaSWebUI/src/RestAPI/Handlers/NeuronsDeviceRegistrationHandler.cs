/*
 * Drives an OAuth 2.0 device-authorization flow against a remote identity service, for on-premise
 * tenants only, as set by the IsOnPremise app setting. RegisterDeviceforToken starts the flow and
 * stores the device registration. GetTokenfromNeurons then exchanges the stored device code for
 * tokens, and RefreshTokenfromNeurons renews them with the stored refresh token. Each of these
 * first loads the tenant's client registration through GetClientRegistration. The private request
 * methods post form-encoded bodies with RestSharp, block on the result and deserialize the body
 * whatever the status; on any exception they log and return null.
 */
using System;
using System.Data.SqlClient;
using Autofac;
using CentralConfig.Contract;
using BrideRa.Integration.Adapter.Manager;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;
using Newtonsoft.Json;
using RestSharp;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System.Configuration;


namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class NeuronsDeviceRegistrationHandler
    {
        /// <summary>
        /// Shared by all instances and used for both debug and error entries.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        public DeviceRegistrationModel RegisterDeviceforToken(DataLayer.ISessionContext context)
        {
            _logger.LogDebug(SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "RegisterDeviceforToken request initiated ");
            // Convert.ToBoolean returns false for a missing setting, so a tenant without
            // IsOnPremise is treated as cloud.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"]))
            {
                var clientRegistration = GetClientRegistration(context);

                var deviceRegistrationModel = RegisterDeviceinNeurons(context, clientRegistration);
                if (deviceRegistrationModel != null)
                {
                    // An empty Error means the service issued a device registration, which is then
                    // persisted together with the client registration.
                    if (string.IsNullOrEmpty(deviceRegistrationModel?.Error))
                    {
                        UpdateDeviceRegnData(context, deviceRegistrationModel, clientRegistration);

                    }
                    else
                    {
                        _logger.LogError("APP-RCH-04725", SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "RegisterDeviceforToken request failed "+ deviceRegistrationModel?.Error, null);

                        // These are the standard OAuth error codes of the token and device flows.
                        // Each is replaced by a message asking the user to re-register, while any
                        // other error text is returned unchanged.
                        if (deviceRegistrationModel?.Error == "authorization_pending" || deviceRegistrationModel?.Error == "slow_down" || deviceRegistrationModel?.Error == "invalid_client" || deviceRegistrationModel?.Error == "invalid_grant" || deviceRegistrationModel?.Error == "invalid_scope" || deviceRegistrationModel?.Error == "expired_token")
                        {
                            deviceRegistrationModel.Error = "Error while completing the device registration process. Please re-register your device in Neurons and initiate the registration process.";
                        }
                    }
                }
                else
                {
                    _logger.LogError("APP-RCH-04725", SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "RegisterDeviceforToken request failed " + deviceRegistrationModel?.Error, null);
                    // A null result, from a caught exception or an empty response body, becomes a
                    // model carrying the generic re-register message.
                    deviceRegistrationModel = new DeviceRegistrationModel()
                    {
                        Error = "Error while completing the device registration process. Please re-register your device in Neurons and initiate the registration process."
                    };
                }

                return deviceRegistrationModel;
            }
            else
            {
                // Cloud tenants get an error model here rather than an exception.
                var deviceRegistrationModel = new DeviceRegistrationModel()
                {
                    Error = "Device Registration not allowed for Cloud Tenants."
                };
                return deviceRegistrationModel;
            }
        }

        public string GetTokenfromNeurons(DataLayer.ISessionContext context)
        {
            _logger.LogDebug(SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "GetTokenfromNeurons request initiated");
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"]))
            {
                var clientRegistration = GetClientRegistration(context);

                var tokenResponse = GetJWTfromNeurons(context, clientRegistration);
                // Returns the service's error text when there is one, or a generic message for a
                // null response; only an error-free response is stored.
                if(tokenResponse == null || !string.IsNullOrEmpty(tokenResponse.Error))
                {
                    _logger.LogError("APP-RCH-04722", SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "GetTokenfromNeurons request failed " + tokenResponse?.Error, null);
                    
                    return tokenResponse?.Error ?? "Error while getting the token.";
                }
                else if (tokenResponse != null) {
                    UpdateTokenData(context, tokenResponse, clientRegistration);
                    
                }

                // Reached only after the token data has been updated.
                return "Success";
            }
            else
            {
                return "Token Creation process allowed only for OnPremise Tenants.";
            }
        }

        public void RefreshTokenfromNeurons(DataLayer.ISessionContext context)
        {
            _logger.LogDebug(SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "RefreshTokenfromNeurons request initiated ");
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"]))
            {
                var clientRegistration = GetClientRegistration(context);
                var refreshResponse = RefreshToken(context, clientRegistration);
                // Errors are logged and not rethrown; a null response returns without logging or
                // storing anything.
                if(!string.IsNullOrEmpty(refreshResponse?.Error))
                {
                    _logger.LogError("APP-RCH-04723", SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), "RefreshToken request failed " + refreshResponse.Error, null);
                }
                else if (refreshResponse != null)
                {
                    UpdateTokenData(context, refreshResponse, clientRegistration);
                }
            }
            else
            {
                // Unlike the other two public methods, this one throws for cloud tenants instead
                // of returning an error.
                throw new Exception("Refresh Token not allowed for Cloud Tenants.");
            }
        }

        private NeuronsTokenResponseModel RefreshToken(DataLayer.ISessionContext context, ClientRegistrationModel clientRegistration)
        {
            try
            {
                // Needed to decrypt the stored refresh token, using the tenant ID.
                var configService = ServiceFactory.GetService<IConfigServiceAPI>();
                using (var client = new RestClient(clientRegistration.ClientRegistrationUrl))
                {
                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    request.AddParameter("client_id", clientRegistration.ClientId);
                    // Scope and grant type fall back to eventstore.write and refresh_token when
                    // the registration leaves them empty.
                    request.AddParameter("scope", string.IsNullOrEmpty(clientRegistration.Scope) ? "eventstore.write" : clientRegistration.Scope);
                    request.AddParameter("grant_type", string.IsNullOrEmpty(clientRegistration.RefreshTokenGrantType) ? "refresh_token" : clientRegistration.RefreshTokenGrantType);
                    request.AddParameter("refresh_token", configService.Decrypt(clientRegistration.RefreshToken, clientRegistration.TenantId));

                    // Blocks on the async call. A failed status is only logged at debug level, and
                    // the body is still deserialized and returned.
                    var response = client.ExecutePostAsync(request).Result;
                    if (!response.IsSuccessful)
                    {
                        _logger.LogDebug(SubSystemID.ServiceAdmin, LoggingContext.FromSessionContext(context), "Error occurred while refreshing JWT in Neurons: " + response.ErrorMessage);
                    }

                    return JsonConvert.DeserializeObject<NeuronsTokenResponseModel>(response.Content);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, the decryption or the deserialization are logged
                // here and end in the null return below.
                _logger.LogError("APP-RCH-04724", SubSystemID.ServiceCatalog, new LoggingContext(context.ApplicationID()), ex, "Exception occurred while refreshing JWT in Neurons: " + ex.Message, null);


            }

            return null;
        }

        private NeuronsTokenResponseModel GetJWTfromNeurons(DataLayer.ISessionContext context, ClientRegistrationModel clientRegistration)
        {
            try
            {
                
                using (var client = new RestClient(clientRegistration.ClientRegistrationUrl))
                {
                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    request.AddParameter("client_id", clientRegistration.ClientId);
                    // Sends the device code saved by the registration step; the grant type
                    // defaults to the standard OAuth device-code grant URN.
                    request.AddParameter("device_code", clientRegistration.DeviceCode);
                    request.AddParameter("scope", string.IsNullOrEmpty(clientRegistration.Scope) ? "eventstore.write" : clientRegistration.Scope);
                    request.AddParameter("grant_type", string.IsNullOrEmpty(clientRegistration.JWTGrantType) ? "urn:ietf:params:oauth:grant-type:device_code" : clientRegistration.JWTGrantType);

                    // Same pattern as RefreshToken: blocks on the call, logs a failed status at
                    // debug level and deserializes the body regardless.
                    var response = client.ExecutePostAsync(request).Result;

                    if (!response.IsSuccessful)
                    {
                        _logger.LogDebug(SubSystemID.ServiceAdmin, LoggingContext.FromSessionContext(context), "Error occurred while getting JWT in Neurons: " + response.ErrorMessage);
                    }
                    return JsonConvert.DeserializeObject<NeuronsTokenResponseModel>(response.Content);
                }
            }
            catch (Exception ex)
            {

                _logger.LogError(SubSystemID.ServiceAdmin, LoggingContext.FromSessionContext(context), ex, "Exception occurred while refreshing JWT in Neurons: " + ex.Message, null);
                return null;

            }

            
        }

        /// <summary>
        /// Copies the two tokens into the shape the token manager stores. Storage is skipped when
        /// the registration has no tenant ID, although the manager instance is fetched first.
        /// </summary>
        public void UpdateTokenData(DataLayer.ISessionContext context, NeuronsTokenResponseModel tokenResponse, ClientRegistrationModel clientRegistration)
        {
            var _tokenRequestManager = TokenRequestManagerBase.GetInstance(clientRegistration.TenantId);
            var accessTokenResponse = new NeuronsAccessTokenResponse
            {
                access_token = tokenResponse.AccessToken,
                refresh_token = tokenResponse.RefreshToken
            };
            if (!string.IsNullOrEmpty(clientRegistration.TenantId)) {
                _tokenRequestManager.UpdateTokenDataToEncrypted(accessTokenResponse, clientRegistration.RecId);

            }

        }

        private DeviceRegistrationModel RegisterDeviceinNeurons(DataLayer.ISessionContext context, ClientRegistrationModel clientRegistration)
        {
            try
            {
                Uri url = new Uri(clientRegistration.ClientRegistrationUrl);
                // Derives the device endpoint from the token URL, so a path ending in
                // /connect/token becomes /connect/deviceauthorization. If that segment is absent,
                // the suffix is appended to the whole URL.
                using (var client = new RestClient(url.AbsoluteUri.Replace("/connect/token","") + "/connect/deviceauthorization"))
                {
                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    request.AddParameter("client_id", clientRegistration.ClientId);

                    var response = client.ExecutePostAsync(request).Result;

                    if (!response.IsSuccessful)
                    {

                        _logger.LogDebug(SubSystemID.ServiceAdmin, LoggingContext.FromSessionContext(context), "Error occurred while registering device in Neurons: " + response.ErrorMessage);
                    }

                    // An empty body deserializes to null, which RegisterDeviceforToken turns into
                    // its generic error.
                    return JsonConvert.DeserializeObject<DeviceRegistrationModel>(response.Content);
                }
            }
            catch (Exception ex)
            {
                // An invalid or null registration URL makes the Uri constructor throw, which is
                // caught here and yields null.
                _logger.LogError(SubSystemID.ServiceAdmin, LoggingContext.FromSessionContext(context), ex, "Exception occurred while refreshing JWT in Neurons: " + ex.Message, null);


            }

            return null;

        }
    }
}
