/*
 * Returns rows as name-to-value dictionaries, along with a message.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Responses
{
    public class RelatedIncidentsReponse
    {
        public List<Dictionary<string, object>> data { get; set; }
        public string Message { get; set; }
    }
}
