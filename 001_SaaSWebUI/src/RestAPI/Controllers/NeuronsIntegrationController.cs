/*
 * Exposes REST endpoints for a Neurons integration: workflow status and active workflows, creating
 * workflow events, device registration and token calls, and fetching patch deployment details for
 * a machine. Workflow calls go through an integration helper built from the NeuronService_Endpoint
 * app setting and relay its status and JSON content. Token calls go through a device registration
 * handler and return 200 with its result. The patch action uses a handler and a telemetry sink
 * resolved from a shared Autofac container, accumulates log properties on the handler, saves
 * successful results and pushes a telemetry event on every path it takes. Failures become ISM_5000
 * error results.
 */
using Newtonsoft.Json;
using DataLayer;
using SaaS.Shared.Configuration;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ServiceManager.Logging;
using HEAT.WebUI.NeuronWorkflowHelpers;
using HEAT.WebUI.Models;
using SaaS.WebUI.RestAPI.RateLimit;
using Autofac;
using SaaS.WebUI.RestAPI.Container;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class NeuronsIntegrationController : ApiController
    {
        /// <summary>
        /// Built in the constructor from the configured endpoint; the three workflow actions use
        /// only this helper.
        /// </summary>
        private INeuronWorkflowIntegration _nueronIntegrationHelper;
        private string _serviceUrl;
        private const string SERVICE_URL = "NeuronService_Endpoint";

        /// <summary>
        /// Backs the register, create-token and refresh-token actions; each controller instance
        /// gets its own.
        /// </summary>
        private NeuronsDeviceRegistrationHandler _neuronsDeviceRegistration;
        /// <summary>
        /// Instance field initializers run after the static container below has been set up during
        /// type initialization, so Resolve sees a built container even though the static field is
        /// declared later.
        /// </summary>
        private readonly IPatchIntegrationHandler _patchIntegrationHandler = container.Resolve<IPatchIntegrationHandler>();
        private readonly IApiTelemetry _apiTelemetry = container.Resolve<IApiTelemetry>();
        /// <summary>
        /// Static, so GetContainer is called once when the type is initialized and the container is
        /// shared by all controller instances.
        /// </summary>
        public static  IContainer container = IoCBuilder.GetContainer();
        public readonly LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// Reads the endpoint setting on every construction and builds a fresh workflow helper and
        /// registration handler around it.
        /// </summary>
        public NeuronsIntegrationController()
        {
            var configurationManagerWrapper = new StaticConfigurationManagerWrapper();
            _serviceUrl = configurationManagerWrapper.AppSettings[SERVICE_URL];
            _nueronIntegrationHelper = new NeuronWorkflowIntegration(_serviceUrl);
            _neuronsDeviceRegistration = new NeuronsDeviceRegistrationHandler();
        }


        /// <summary>
        /// GET .../GetWorkflowStatus/{BoName}/{recId}: both route values are checked before any
        /// service call, and an empty one returns ISM_4000 without contacting the service.
        /// </summary>
        [HttpGet]
        [Route("api/rest/NeuronsIntegration/GetWorkflowStatus/{BoName}/{recId}")]
        public IHttpActionResult GetWorkflowEventStatus(string BoName,string recId)
        {
            if (string.IsNullOrEmpty(BoName) || string.IsNullOrEmpty(recId))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Businessobject name and recId is invalid" }).response;
            }
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                // Null maps to ISM_5000, 204 to an empty 204, and any other status is relayed with
                // the deserialized JSON body.
                NeuronResponse neuronResponse = _nueronIntegrationHelper.GetNeuronWorkflowStatus(sessionContext, BoName, recId);
                if (neuronResponse == null)
                {
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to fetch status check logs for more details" }).response;
                }
                if (neuronResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                var responseBody = JsonConvert.DeserializeObject(neuronResponse.content);
                var response = Request.CreateResponse(neuronResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                // Exceptions are not logged here; only their message reaches the caller in the
                // error result.
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch status -Exception : {e.Message}" }).response;
            }

        }

        /// <summary>
        /// GET .../GetActiveWorkflows lists the session's active workflows with the same null, 204
        /// and pass-through handling as the status action.
        /// </summary>
        [HttpGet]
        [Route("api/rest/NeuronsIntegration/GetActiveWorkflows")]
        public IHttpActionResult GetActiveWorkflowsByTenant()
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                NeuronResponse neuronResponse = _nueronIntegrationHelper.GetActiveNeuronWorkflow(sessionContext);
                if (neuronResponse == null)
                {
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to fetch neuron workflows " }).response;
                }
                if (neuronResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                var responseBody = JsonConvert.DeserializeObject(neuronResponse.content);
                var response = Request.CreateResponse(neuronResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch neuron workflows -Exception : {e.Message}" }).response;
            }

        }

        /// <summary>
        /// POST .../CreateEvent reads the raw request body itself instead of binding a parameter,
        /// then stamps it with session data before sending it on.
        /// </summary>
        [HttpPost]
        [Route("api/rest/NeuronsIntegration/CreateEvent")]

        public IHttpActionResult CreateNewWorkflowEvent()
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                // The body is read synchronously via .Result and bound by Json.NET; an empty body
                // deserializes to null, so the next line throws and the catch returns ISM_5000.
                NeuronIntegraionEventModel eventModel = JsonConvert.DeserializeObject<NeuronIntegraionEventModel>(Request.Content.ReadAsStringAsync().Result);
                // Creator, last modifier and tenant are overwritten from the session, so any
                // values the client sent for them are ignored.
                eventModel.CreatedBy = sessionContext.LoginID();
                eventModel.LastModBy = sessionContext.LoginID();
                eventModel.TenantId = sessionContext.ApplicationID();
                NeuronResponse neuronResponse = _nueronIntegrationHelper.CreateNeuronIntegrationEvent(sessionContext,eventModel);
                if (neuronResponse == null)
                {
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to insert event" }).response;
                }
                if (neuronResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                if (neuronResponse.status == HttpStatusCode.OK)
                {
                    // On OK the content is taken to be a JSON string holding the new ID: the
                    // surrounding double quotes are trimmed, so a content of "e1" in quotes is
                    // returned as eventId e1.
                    return Ok(new { eventId = neuronResponse.content.Trim('\"') });
                }
                // Statuses other than 204 and OK are relayed with the service's deserialized body.
                var responseBody = JsonConvert.DeserializeObject(neuronResponse.content);
                var response = Request.CreateResponse(neuronResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch neuron workflows -Exception : {e.Message}" }).response;
            }

        }

        [HttpPost]
        [Route("api/rest/NeuronsIntegration/RegisterDevice")]

        public IHttpActionResult RegisterDeviceforToken()
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                var response = _neuronsDeviceRegistration.RegisterDeviceforToken(sessionContext);
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, response));
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to register device in neurons - Exception : {e.Message}" }).response;
            }

        }

        [HttpPost]
        [Route("api/rest/NeuronsIntegration/CreateToken")]

        public IHttpActionResult GetTokenfromNeurons()
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                var response = _neuronsDeviceRegistration.GetTokenfromNeurons(sessionContext);
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, response));
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to Get Token from neurons - Exception : {e.Message}" }).response;
            }

        }

        [HttpPost]
        [Route("api/rest/NeuronsIntegration/RefreshToken")]

        public IHttpActionResult RefreshTokenfromNeurons()
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                // The refresh call returns nothing to relay, so success is a 200 with no body.
                _neuronsDeviceRegistration.RefreshTokenfromNeurons(sessionContext);
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK));
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to refresh token for device in neurons - Exception : {e.Message}" }).response;
            }
        }

        /// <summary>
        /// GET .../GetPatchDeploymentDetails?machineName=... asks the patch handler for the
        /// machine's deployments, saves them when the first entry reports success, and records a
        /// telemetry event for each outcome.
        /// </summary>
        [Route("api/rest/NeuronsIntegration/GetPatchDeploymentDetails")]
        [HttpGet]
        public async Task<IHttpActionResult> GetPatchDeploymentDetails(string machineName)
        {
            try
            {
                ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

                // TryAdd leaves an existing key's value in place, so each key holds the first
                // value ever added to this LogProperties; the handler is also given the session
                // before the fetch.
                _patchIntegrationHandler.LogProperties.TryAdd("LogId", Guid.NewGuid().ToString());
                _patchIntegrationHandler.LogProperties.TryAdd("RequestMethod", "GetPatchDeploymentDetails");
                _patchIntegrationHandler.SessionContext = sessionContext;
                _patchIntegrationHandler.LogProperties.TryAdd("TenantId", sessionContext.ApplicationID());

                // The token source is handed to the fetch and disposed when the block ends.
                using (CancellationTokenSource cts = new CancellationTokenSource())
                {
                    _logAccess.LogInfo(ProductSubSystemConst.PATCH_INTEGRATION, LoggingContext.FromSessionContext(sessionContext), string.Concat("Request for get patch deployment details for the machine name: ", machineName));

                    List<PatchResponseDTO> PatchResponseDTOList = await _patchIntegrationHandler.GetPatchDeployment(machineName, sessionContext, cts).ConfigureAwait(false);
                    // Only the first entry decides success. The list must be non-null and
                    // non-empty (a null list gives a null count, and null > 0 is false), the first
                    // PatchId non-empty, its StatusCode equal to the text OK and its ErrorMessage
                    // empty. A first entry with StatusCode NotFound goes to the else branch.
                    if (PatchResponseDTOList?.Count() > 0 && !string.IsNullOrEmpty(PatchResponseDTOList.FirstOrDefault().PatchId) && PatchResponseDTOList.FirstOrDefault().StatusCode == HttpStatusCode.OK.ToString() && string.IsNullOrEmpty(PatchResponseDTOList.FirstOrDefault().ErrorMessage))
                    {
                        // Saving is awaited before the success telemetry, so a failed save lands
                        // in the catch and is reported as 500, not OK.
                        await _patchIntegrationHandler.SavePatchDetails(PatchResponseDTOList, sessionContext).ConfigureAwait(false);
                        _patchIntegrationHandler.LogProperties.TryAdd("Result", JsonConvert.SerializeObject(PatchResponseDTOList));
                        _patchIntegrationHandler.LogProperties.TryAdd("Success", Convert.ToString(PatchResponseDTOList.FirstOrDefault().StatusMessage));
                        _apiTelemetry.PushServerEvent(sessionContext, GetType().Name, "GetPatchDeploymentDetails", _patchIntegrationHandler.LogProperties, HttpStatusCode.OK);
                        // Only the first entry's StatusMessage is returned to the caller, not the
                        // saved list.
                        return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, new PatchResponseDTO() { StatusMessage = PatchResponseDTOList.FirstOrDefault().StatusMessage }));
                    }
                    else
                    {
                        // The null-conditional chain lets a null or empty list reach this branch
                        // and record a null ErrorMessage.
                        _patchIntegrationHandler.LogProperties.TryAdd("ErrorMessage", PatchResponseDTOList?.FirstOrDefault()?.ErrorMessage);
                        _apiTelemetry.PushServerEvent(sessionContext, GetType().Name, "GetPatchDeploymentDetails", _patchIntegrationHandler.LogProperties, HttpStatusCode.BadRequest);
                        // Failure reaches the caller as HTTP 200 with StatusCode BadRequest in the
                        // body, while telemetry records BadRequest; the message text is the same
                        // whatever the cause.
                        return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, new PatchResponseDTO() { StatusCode = HttpStatusCode.BadRequest.ToString(), StatusMessage = "Patch deployment count is zero" }));
                    }
                }
            }
            catch (Exception ex)
            {
                // The session is read again from the request properties because the try block's
                // local is out of scope here; the log text joins the exception message with the
                // inner exception's text when there is one.
                _logAccess.LogError(ProductSubSystemConst.PATCH_INTEGRATION, LoggingContext.FromSessionContext((ISessionContext)Request.Properties[ContextConst.SessionContext]), ex.Message + ex.InnerException?.ToString() );
                _patchIntegrationHandler.LogProperties.TryAdd("ErrorMessage", ex.InnerException?.ToString());
                // Telemetry records 500 together with whatever log properties were added before
                // the failure.
                _apiTelemetry.PushServerEvent((ISessionContext)Request.Properties[ContextConst.SessionContext], GetType().Name, "GetPatchDeploymentDetails", _patchIntegrationHandler.LogProperties, HttpStatusCode.InternalServerError);
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch patch deployment details -Exception : {ex.Message}" }).response;
            }
        }
    }
}
