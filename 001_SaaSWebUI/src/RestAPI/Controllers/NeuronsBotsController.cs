#nullable enable
using DataLayer;
using SaaS.WebUI.RestAPI.Exceptions;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model.NeuronsBots;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class NeuronsBotsController : ApiController
    {
        private readonly INeuronsBotsService _neuronsBotsService;
        public NeuronsBotsController(INeuronsBotsService neuronsBotsService)
        {
            _neuronsBotsService = neuronsBotsService;
        }

        /// <summary>
        /// Gets a list of all Neurons Bots
        /// </summary>
        /// <returns>List<NeuronsBotDto> A list of Neurons Bots</returns>
        /// <response code="200">The GetBots API returned a non null response</response> 
        [HttpGet]
        [Route("api/rest/neuronsbots/bots")]
        [ResponseType(typeof(List<NeuronsBotDto>))]
        public async Task<IHttpActionResult> GetBots()
        {
            return await ProcessRequest(context => _neuronsBotsService.GetBotsAsync(context));
        }

        /// <summary>
        /// Gets the inputs for a Neurons bot by a given Bot ID
        /// </summary>
        /// <param name="botId">ID of the Neurons Bot</param>
        /// <returns>List<InputDescriptorDto> A list of the Bot's inputs</returns>
        /// <response code="200">The GetInputs API returned a non null response</response> 
        [HttpGet]
        [Route("api/rest/neuronsbots/bot/{botId}/inputs")]
        [ResponseType(typeof(List<InputDescriptorDto>))]
        public async Task<IHttpActionResult> GetInputs(string botId)
        {
            return await ProcessRequest(context => _neuronsBotsService.GetInputsAsync(context, botId));
        }

        private async Task<IHttpActionResult> ProcessRequest<T>(Func<ISessionContext, Task<T>> serviceRequest)
        {
            try
            {
                var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

                var result = await serviceRequest(sessionContext);

                return Ok(result);
            }
            catch (NeuronsBotsConfigurationException exception)
            {
                return new CustomExceptionHandler("ISM_5000", exception.Message).response;
            }
        }
    }
}
