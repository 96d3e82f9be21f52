using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SaaS.WebUI.RestAPI.Model
{
    public class LdapSettingsDto
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();
    }
}
