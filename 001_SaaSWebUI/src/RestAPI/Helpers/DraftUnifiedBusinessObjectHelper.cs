/*
 * Builds one JSON answer from several business object lookups. For the ChatConfig caller source,
 * it rewrites the incoming endpoint once for each of the first four names in RequestContent. It
 * then issues the four GETs concurrently with the caller's Authorization header and returns the
 * RecId of the first record from each lookup as a ChatConfigResponse. Any other caller source
 * serializes a null response, which produces the JSON text null.
 */
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class DraftUnifiedBusinessObjectHelper : IDraftUnifiedBusinessObjectHelper
    {
        public async Task<string> FormMultipleBusinessObject(BusinessObjectRequest request)
        {
            BusinessObjectResponse response = null;
            if (request.CallerSource.Equals(SourceBusinessObject.ChatConfig.ToString()))
            {
                // RequestContent must hold at least four names, in the order config, header,
                // message, text; fewer makes the indexing throw.
                Task<BusinessObjectDetail> chatConfig = GetServiceResponse(this.GetBusinessObjectODataEndpoint(request, request.RequestContent[0]), request);
                Task<BusinessObjectDetail> chatConfigHeader = GetServiceResponse(this.GetBusinessObjectODataEndpoint(request, request.RequestContent[1]), request);
                Task<BusinessObjectDetail> chatConfigMessage = GetServiceResponse(this.GetBusinessObjectODataEndpoint(request, request.RequestContent[2]), request);
                Task<BusinessObjectDetail> chatConfigText = GetServiceResponse(this.GetBusinessObjectODataEndpoint(request, request.RequestContent[3]), request);
                // Waits for all four lookups; an exception from any request propagates from here.
                await Task.WhenAll(chatConfig, chatConfigHeader, chatConfigMessage, chatConfigText);
                // A failed or empty lookup gives null, and any single null marks the whole answer
                // as not completed.
                if (chatConfig.Result == null || chatConfigHeader.Result == null || chatConfigMessage.Result == null || chatConfigText.Result == null)
                {
                    return JsonConvert.SerializeObject(new ChatConfigResponse() { IsCompleted = false });
                }
                response = new ChatConfigResponse()
                {
                    ChatConfigRecId = chatConfig.Result.RecId,
                    ChatConfigHeaderRecId = chatConfigHeader.Result.RecId,
                    ChatConfigMessageRecId = chatConfigMessage.Result.RecId,
                    ChatConfigTextRecId = chatConfigText.Result.RecId,
                    IsCompleted = true
                };
            }
            return JsonConvert.SerializeObject(response);
        }

        private string GetBusinessObjectODataEndpoint(BusinessObjectRequest request, string businesObjectName)
        {
            var businessObjectName = string.Empty;
            if (request.CallerSource.Equals(SourceBusinessObject.ChatConfig.ToString()))
            {
                businessObjectName = "dallelix_ChatConfigs";
            }
            // Swaps "<name>/DraftUnifiedBusinessObject" for the looked-up name plus $top=1, e.g.
            // ".../dallelix_ChatConfigs/DraftUnifiedBusinessObject" with "X" becomes
            // ".../X?$top=1"; for other sources only "/DraftUnifiedBusinessObject" is matched.
            return request.RequestEndpoint.Replace($"{businessObjectName}/DraftUnifiedBusinessObject", $"{businesObjectName}?$top=1");
        }
        private async Task<BusinessObjectDetail> GetServiceResponse(string requestEndpoint, BusinessObjectRequest request)
        {
            BusinessObjectDetail responseBusinessObject = null;
            // Each lookup uses its own HttpClient, which is disposed when that lookup ends.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", request.RequestAuthHeader);
                var response = await client.GetAsync(requestEndpoint);
                // A non-success status gives null rather than throwing; a success with no records
                // also gives null through FirstOrDefault.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsAsync<ResponseOutput>();
                    responseBusinessObject = content.value.FirstOrDefault();
                }
            }
            return responseBusinessObject;
        }
    }
}
