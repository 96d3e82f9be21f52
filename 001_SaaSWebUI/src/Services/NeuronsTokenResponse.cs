/*
 * Holds the JSON fields of an OAuth token response. expires_in is kept as a string, so any numeric
 * use needs parsing.
 */
using DataLayer;
using SaaS.WebUI;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using System.Web.Script.Serialization;

namespace SaaS.WebUI.Services
{
    public class NeuronsTokenResponse
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string error { get; set; }
    }
}
