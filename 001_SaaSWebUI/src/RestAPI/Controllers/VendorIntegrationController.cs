/*
 * Exposes HTTP endpoints under api/rest/VendorIntegrations that place a requisition's order with a
 * vendor, insert, update or read vendor integration configurations, and request an access token
 * from a vendor token URL. Each action reads the session context from the request properties and
 * assigns it to the handler resolved from the Autofac container. It then tags the handler's
 * LogProperties with a fresh LogId, the method name and the tenant id, and passes the work to the
 * handler. Results become 200 with the handler's message or data, 400 when the handler reports
 * failure, or 500 when an exception is caught. Several paths push a telemetry event with the
 * gathered properties, and each catch block also logs the exception through LogAccess under the
 * VendorIntegration subsystem.
 */
using Autofac;
using ServiceManager.Logging;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// API Controller for handling operations related to purchase orders with vendor in the REST API.
    /// </summary>

    [RoutePrefix("api/rest/VendorIntegrations")]
    public class VendorIntegrationController : ApiController
    {
        /// <summary>
        /// Writes the error log entries in the catch blocks, using a logging context built from the
        /// handler's SessionContext.
        /// </summary>
        private readonly LogAccess _logAccess = new LogAccess();
        /// <summary>
        /// Built once, when the controller type is first initialized, and shared by every instance;
        /// the two fields below resolve their services from it.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        /// <summary>
        /// Instance field initializers run on each construction, so the handler is resolved per
        /// controller instance; whether it is shared across requests depends on its Autofac
        /// registration.
        /// </summary>
        private readonly IVendorIntegrationHandler _vendorIntegrationHandler = container.Resolve<IVendorIntegrationHandler>();
        private readonly IApiTelemetry _apiTelemetry = container.Resolve<IApiTelemetry>();

        /// <summary>
        /// Endpoint to place a order awith vendor.
        /// </summary>
        /// <param name="requisitionNumber"> The requisition number.</param>
        /// <returns>order details for the placed order with vendor.</returns>
        [HttpPost]
        [Route("PostOrderRequestWithVendor")]
        public async Task<IHttpActionResult> PlaceOrderRequestwithVendor(string requisitionNumber)
        {
            // This cast is outside the try block, so a missing key or a value of another type
            // throws past the catch below instead of producing the 500 response.
            ISessionContext sessionContext = (ISessionContext)this.Request.Properties[ContextConst.SessionContext];
            try
            {
                // A new GUID on each call lets the telemetry events and log entries for this
                // request be correlated.
                _vendorIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());

                _vendorIntegrationHandler.LogProperties.TryAdd("RequestMethod", "PostOrderRequestWithVendor");
                // Assigned before the handler is called, because the catch block builds its
                // logging context from the handler's SessionContext, not from the local variable.
                _vendorIntegrationHandler.SessionContext = sessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID());
                // ConfigureAwait(false) means the code after the await does not resume on the
                // request's captured context; it uses only fields and locals already read.
                var polResponse = await _vendorIntegrationHandler.PlaceOrderwithVendor(requisitionNumber).ConfigureAwait(false);

                // A null response and a response with IsSuccess false both take the else branch,
                // which is why that branch reads polResponse through null-conditional operators.
                if (polResponse != null && polResponse.IsSuccess)
                {
                    // The whole response object is serialized to JSON for telemetry, but the
                    // client receives only its message.
                    _vendorIntegrationHandler.LogProperties.TryAdd("Result", Newtonsoft.Json.JsonConvert.SerializeObject(polResponse));
                    _vendorIntegrationHandler.LogProperties.TryAdd("Success", polResponse.IsSuccess.ToString());
                    _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "PlaceOrderRequestwithVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.OK);

                    return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, polResponse.message));
                }
                else
                {
                    _vendorIntegrationHandler.LogProperties.TryAdd("Result", Newtonsoft.Json.JsonConvert.SerializeObject(polResponse));
                    // When polResponse is null the expression falls back to false, so Success is
                    // logged as "False".
                    _vendorIntegrationHandler.LogProperties.TryAdd("Success", (polResponse?.IsSuccess ?? false).ToString());
                    _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", polResponse?.message);
                    _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "PlaceOrderRequestwithVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.BadRequest);

                    // CustomExceptionHandler packs the status, a VendorOrderResponseDTO carrying
                    // the message, and the message itself, and its response property is the action
                    // result returned.
                    return new CustomExceptionHandler(HttpStatusCode.BadRequest, new VendorOrderResponseDTO { ErrorMessage = polResponse?.message },  polResponse?.message).response;
                }
            }
            catch (Exception ex)
            {
                // The requisition number and the exception message are joined into one text, for
                // example "... for Requisition number R1 - Failure reason Timeout". That text goes
                // to telemetry, the error log and the response body.
                string errorMessage = "Request failed while placing the order for Requisition number " + requisitionNumber + " - Failure reason " + ex.Message;
                _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", errorMessage);
                _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "PlaceOrderRequestwithVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                _logAccess.LogError(SubSystemID.VendorIntegration, LoggingContext.FromSessionContext(_vendorIntegrationHandler.SessionContext), ex, errorMessage);

                return new CustomExceptionHandler(HttpStatusCode.InternalServerError, new VendorOrderResponseDTO { ErrorMessage = errorMessage }, errorMessage).response;
            }
        }

        /// <summary>
        /// Endpoint to add or update vendor integration configurations.
        /// </summary>
        /// <param name="vendorIntegrationConfigDto">The integration config to addorupdate.</param>
        /// <returns>response message for the add or updated config.</returns>
        [HttpPost]
        [Route("PostVendorIntegrationConfigurations")]
        public async Task<IHttpActionResult> AddOrUpdateVendorIntegrationConfigurations(VendorIntegrationConfigDto vendorIntegrationConfigDto)
        {
            // Read before the try block, as in the order endpoint, so a failed cast is not handled
            // by this method's catch.
            ISessionContext sessionContext = (ISessionContext)this.Request.Properties[ContextConst.SessionContext];
            try
            {
                _vendorIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());

                _vendorIntegrationHandler.LogProperties.TryAdd("RequestMethod", "PostVendorIntegrationConfigurations");
                _vendorIntegrationHandler.SessionContext = sessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID()); 
                // A null body (nothing bound from the request) skips the handler entirely and
                // takes the 400 branch further down.
                if (vendorIntegrationConfigDto != null)
                {
                    // RecId chooses the operation: a DTO with a RecId is sent to
                    // UpdateVendorIntegrationConfig, and one with a null RecId is sent to
                    // InsertVendorIntegrationConfig.
                    if (vendorIntegrationConfigDto?.RecId != null)
                    {
                        // The handler returns a tuple: a success flag plus a message that becomes
                        // the response body on either outcome.
                        var (status, responseMessage) = await _vendorIntegrationHandler.UpdateVendorIntegrationConfig(vendorIntegrationConfigDto).ConfigureAwait(false);
                        if (status)
                        {
                            _vendorIntegrationHandler.LogProperties.TryAdd("Result", status.ToString());
                            _vendorIntegrationHandler.LogProperties.TryAdd("ResponseMessage", responseMessage);
                            _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "AddOrUpdateVendorIntegrationConfigurations", _vendorIntegrationHandler.LogProperties, HttpStatusCode.OK);
                            return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, responseMessage));
                        }
                        else
                        {
                            // An update the handler reports as failed goes back as 400 with the
                            // handler's message, through the same CustomExceptionHandler shape the
                            // order endpoint uses.
                            return new CustomExceptionHandler(HttpStatusCode.BadRequest, new VendorOrderResponseDTO { ErrorMessage = responseMessage }, responseMessage).response;
                        }
                    }
                    else
                    {
                        // Insert follows the same tuple contract as update, and on success also
                        // records Success as "true" in the log properties.
                        var (status, responseMessage) = await _vendorIntegrationHandler.InsertVendorIntegrationConfig(vendorIntegrationConfigDto).ConfigureAwait(false);
                        if (status)
                        {
                          
                            _vendorIntegrationHandler.LogProperties.TryAdd("Result", status.ToString());
                            _vendorIntegrationHandler.LogProperties.TryAdd("ResponseMessage", responseMessage);
                            _vendorIntegrationHandler.LogProperties.TryAdd("Success", "true");
                            _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "AddOrUpdateVendorIntegrationConfigurations", _vendorIntegrationHandler.LogProperties, HttpStatusCode.OK);
                            return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, responseMessage));
                        }
                        else
                        {
                            // A failed insert returns 400 with the handler's message in a
                            // VendorOrderResponseDTO.
                            return new CustomExceptionHandler(HttpStatusCode.BadRequest, new VendorOrderResponseDTO { ErrorMessage = responseMessage }, responseMessage).response;
                        }
                    }

                }
                else
                {
                    // The null-body case records the failure and pushes a BadRequest telemetry
                    // event before returning a fixed 400 message.
                    _vendorIntegrationHandler.LogProperties.TryAdd("Success", "false");
                    _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", "No parameters provided found to complete the request.");
                    _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "AddOrUpdateVendorIntegrationConfigurations", _vendorIntegrationHandler.LogProperties, HttpStatusCode.BadRequest);
                    return ResponseMessage(Request.CreateResponse(HttpStatusCode.BadRequest, "No parameters provided found to complete the request."));

                }




            }
            catch (Exception ex)
            {
                // The vendor name from the request body is put into the message, so the exception
                // path reads vendorIntegrationConfigDto directly.
                string errorMessage = "Request failed while inserting/Updating data to vendor integration configurations for the vendor -" +vendorIntegrationConfigDto.VendorName+ "  - Failure reason " + ex.Message;
                _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", errorMessage);
                _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "AddOrUpdateVendorIntegrationConfigurations", _vendorIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                _logAccess.LogError(SubSystemID.VendorIntegration, LoggingContext.FromSessionContext(_vendorIntegrationHandler.SessionContext), ex, errorMessage);

                // Unlike the order endpoint, this 500 is built with CreateErrorResponse, which
                // wraps the message in Web API's HttpError body rather than a
                // VendorOrderResponseDTO.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, errorMessage));
            }
        }

        /// <summary>
        /// Endpoint to get a Vendor integration configurations.
        /// </summary>
        /// <returns>list of vendor integration configs</returns>
        [HttpGet]
        [Route("GetVendorIntegrationConfigurations")]
        public async Task<IHttpActionResult> GetVendorIntegrationConfigurations()
        {
            // Declared outside the try block so the catch block can still pass it to telemetry; it
            // stays null if the failure happens before the assignment.
            ISessionContext sessionContext = null;
            try
            {
                // The as operator yields null instead of throwing when the stored value is not an
                // ISessionContext, and the read now sits inside the try, so failures land in the
                // catch.
                sessionContext = this.Request.Properties[ContextConst.SessionContext] as ISessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());

                _vendorIntegrationHandler.LogProperties.TryAdd("RequestMethod", "GetVendorIntegrationConfigurations");
                _vendorIntegrationHandler.SessionContext = sessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID());
               
                    // The configuration model from the handler is serialized straight into the 200
                    // body, and this success path pushes no telemetry event.
                    var vendorIntegrationConfigModel = await _vendorIntegrationHandler.ViewVendorIntegrationConfig().ConfigureAwait(false);
                    return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, vendorIntegrationConfigModel));
              
            }
            catch (Exception ex)
            {
                // The message has no vendor name to include, so the vendor slot in the text is
                // left empty.
                string errorMessage = "Request failed while getting data to vendor integration configurations for the vendor -  - Failure reason " + ex.Message;
                _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", errorMessage);
                _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "GetVendorIntegrationConfigurations", _vendorIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                _logAccess.LogError(SubSystemID.VendorIntegration, LoggingContext.FromSessionContext(_vendorIntegrationHandler.SessionContext), ex, errorMessage);

                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, errorMessage));
            }
        }

        /// <summary>
        /// Endpoint to get a Vendor integration configurations.
        /// </summary>
        /// <param name="recId">The id of config to be fetched.</param>
        /// <returns>the vendor integration config with the given id</returns>
        [HttpGet]
        [Route("GetVendorIntegrationConfigurationsOnRecID")]
        public async Task<IHttpActionResult> GetVendorIntegrationConfigOnRecID(string recId)
        {
            ISessionContext sessionContext = null;
            try
            {
                // Read with as inside the try block, the same way as in
                // GetVendorIntegrationConfigurations.
                sessionContext = this.Request.Properties[ContextConst.SessionContext] as ISessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());

                _vendorIntegrationHandler.LogProperties.TryAdd("RequestMethod", "GetVendorIntegrationConfigOnRecID");
                _vendorIntegrationHandler.SessionContext = sessionContext;
                _vendorIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID());

                // recId is passed to the handler unchanged; whatever the handler returns for it,
                // including null, is sent back with 200.
                var vendorIntegrationConfigModel = await _vendorIntegrationHandler.ViewVendorIntegrationConfigOnRecID(recId).ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, vendorIntegrationConfigModel));

            }
            catch (Exception ex)
            {
                // Uses the same message text as the list endpoint; only the method name in the
                // telemetry event tells the two apart.
                string errorMessage = "Request failed while getting data to vendor integration configurations for the vendor -  - Failure reason " + ex.Message;
                _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", errorMessage);
                _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "GetVendorIntegrationConfigOnRecID", _vendorIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                _logAccess.LogError(SubSystemID.VendorIntegration, LoggingContext.FromSessionContext(_vendorIntegrationHandler.SessionContext), ex, errorMessage);

                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, errorMessage));
            }
        }

        /// <summary>
        /// Endpoint to create token.
        /// </summary>
        /// <param name="tokenCreationRequest">The details of toekn to created.</param>
        /// <returns>response</returns>
        [HttpPost]
        [Route("CreateTokenFromVendor")]
        public async Task<IHttpActionResult> CreateTokenFromVendor([FromBody]TokenCreationRequestModel tokenCreationRequest)
        {
            // Cast before the try block, so an invalid session context is not caught here.
            ISessionContext sessionContext = (ISessionContext)this.Request.Properties[ContextConst.SessionContext];
            try
            {
                // Assigned before the feature flag check so the handler holds this request's
                // context when IsFeatureFlagEnabled runs.
                _vendorIntegrationHandler.SessionContext = sessionContext;
                if (_vendorIntegrationHandler.IsFeatureFlagEnabled())
                {
                    _vendorIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());

                    // The logged method name "GetTokenFromVendor" differs from this action's route
                    // and from the name passed to telemetry.
                    _vendorIntegrationHandler.LogProperties.TryAdd("RequestMethod", "GetTokenFromVendor");
                    _vendorIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID());
                    // The grant type is fixed to the OAuth 2.0 client credentials flow; the client
                    // id, secret and token endpoint come from the request body.
                    VendorTokenRequestDTO vendorTokenRequest = new VendorTokenRequestDTO
                    {
                        ClientId = tokenCreationRequest.ClientId,
                        ClientSecret = tokenCreationRequest.ClientSecret,
                        GrantType = "client_credentials",
                        TokenApi = tokenCreationRequest.TokenUrl
                    };
                    // CancellationToken.None means the token request runs to completion even if
                    // the caller disconnects.
                    var response = await _vendorIntegrationHandler.GetTokenfromCDW(vendorTokenRequest,System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // Success requires a non-null response with a non-empty AccessToken. The token
                    // itself is not returned to the caller, only a fixed confirmation text.
                    if (response != null && !string.IsNullOrEmpty(response.AccessToken))
                    {
                        _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "CreateTokenFromVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.OK);
                        return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, "Token Created successfully."));
                    }
                    else
                    {
                        _vendorIntegrationHandler.LogProperties.TryAdd("Result", Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        // The vendor's Error field, or null when there was no response, becomes
                        // both the logged error and the 400 body message.
                        _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", response?.Error);
                        _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "CreateTokenFromVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.BadRequest);
                        return new CustomExceptionHandler(HttpStatusCode.BadRequest, new VendorOrderResponseDTO { ErrorMessage = response?.Error }, response?.Error).response;
                    }
                    
                }
                else
                {
                    // With the feature off, the endpoint returns 400 without calling the vendor,
                    // pushing telemetry or writing a log entry.
                    return ResponseMessage(Request.CreateResponse(HttpStatusCode.BadRequest, "Vendor Configuration feature is not enabled for the tenant."));                    
                }
                
            }
            catch (Exception ex)
            {
                // The message holds only the exception text; no request fields are included in it.
                string errorMessage = "Request failed while creating the token. - Failure reason " + ex.Message;
                _vendorIntegrationHandler.LogProperties.TryAdd("ErrorMessage", errorMessage);
                _apiTelemetry.PushServerEvent(sessionContext, "VendorIntegrationController", "CreateTokenFromVendor", _vendorIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                _logAccess.LogError(SubSystemID.VendorIntegration, LoggingContext.FromSessionContext(_vendorIntegrationHandler.SessionContext), ex, errorMessage);

                // Returned through CustomExceptionHandler with a VendorOrderResponseDTO, matching
                // the order endpoint's 500 shape instead of CreateErrorResponse.
                return new CustomExceptionHandler(HttpStatusCode.InternalServerError, new VendorOrderResponseDTO { ErrorMessage = errorMessage }, errorMessage).response;
            }
        }
    }
    
}
