using DataLayer;
using SaaS.WebUI.RestAPI.Model.NeuronsBots;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface INeuronsBotsService
    {
        /// <summary>
        /// FN to fetch all bots available in Neurons
        /// </summary>
        /// <returns></returns>
        Task<List<NeuronsBotDto>> GetBotsAsync(ISessionContext context);

        /// <summary>
        /// FN to fetch all inputs available in Neurons
        /// </summary>
        /// <returns></returns>
        Task<List<InputDescriptorDto>> GetInputsAsync(ISessionContext context, string botId);
    }
}
