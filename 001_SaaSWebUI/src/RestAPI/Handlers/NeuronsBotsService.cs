/*
 * Reads Neurons bot data over HTTP for the current tenant. Both public methods build a relative
 * path and pass it to GetAsync. GetAsync takes the first configured landscape, gets the tenant's
 * access token, and sends a bearer-authenticated GET to the landscape's base URI joined with that
 * path. It then deserializes the JSON body into the requested list type. A missing landscape, a
 * missing token and a non-success status all end in NeuronsBotsConfigurationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BrideRa.Integration.Adapter.Manager;
using CentralConfig.Contract;
using DataLayer;
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.Exceptions;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model.NeuronsBots;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.RestAPI.Handlers
{
    /// <summary>
    /// The Neurons bots of the tenant's landscape (api/rest/neuronsbots): read from the landscape's bots API
    /// (its APIBaseURI + "bots") with the tenant's Neurons access token, as the patch deployments are.
    /// </summary>
    public class NeuronsBotsService : INeuronsBotsService
    {
        public Task<List<NeuronsBotDto>> GetBotsAsync(ISessionContext context)
        {
            return GetAsync<List<NeuronsBotDto>>(context, "bots");
        }

        public Task<List<InputDescriptorDto>> GetInputsAsync(ISessionContext context, string botId)
        {
            // A blank id is rejected before any landscape or token lookup.
            if (string.IsNullOrWhiteSpace(botId))
            {
                throw new NeuronsBotsConfigurationException("A bot id is required.");
            }
            // The id is escaped so that characters such as '/' stay inside one path segment; an id
            // "a/b" becomes "bots/a%2Fb/inputs".
            return GetAsync<List<InputDescriptorDto>>(context, "bots/" + Uri.EscapeDataString(botId) + "/inputs");
        }

        private static async Task<T> GetAsync<T>(ISessionContext context, string path)
        {
            // Only the first landscape is used; a null list and an empty one both lead to the
            // configuration exception below.
            var landscape = ServiceFactory.GetService<IConfigServiceAPI>().GetUnoLandscapes()?.FirstOrDefault();
            if (landscape == null || string.IsNullOrEmpty(landscape.APIBaseURI))
            {
                throw new NeuronsBotsConfigurationException("No Neurons landscape is configured for the tenant.");
            }
            // The session's application id selects the token manager instance and is also passed
            // to the token request.
            var token = await TokenRequestManagerBase.GetInstance(context.ApplicationID()).GetAccessTokenAsync(context.ApplicationID(), true, false).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token?.access_token))
            {
                throw new NeuronsBotsConfigurationException("The tenant holds no Neurons access token: register the device with Neurons first.");
            }
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                // TrimEnd removes every trailing slash before exactly one is added, so a base
                // ending in "/", in "//" or in none all give base + "/bots".
                var response = await client.GetAsync(landscape.APIBaseURI.TrimEnd('/') + "/" + path).ConfigureAwait(false);
                // The body is read before the status check so that an error reply's text can go
                // into the exception message.
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new NeuronsBotsConfigurationException("The Neurons bots API answered " + (int)response.StatusCode + ": " + content);
                }
                // A body of "null" deserializes to null, and that null is returned as is.
                return JsonConvert.DeserializeObject<T>(content);
            }
        }
    }
}
