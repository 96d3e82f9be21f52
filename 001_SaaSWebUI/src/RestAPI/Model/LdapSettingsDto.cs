using System.Collections.Generic;
using Newtonsoft.Json;

namespace SaaS.WebUI.RestAPI.Model
{
    public class LdapSettingsDto
    {
        // The settings are read from the request (Json.NET) and sent on to the trusted-agent service (RestSharp's System.Text.Json) as they came.
        [JsonExtensionData]
        [System.Text.Json.Serialization.JsonExtensionData]
        public IDictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();
    }
}
