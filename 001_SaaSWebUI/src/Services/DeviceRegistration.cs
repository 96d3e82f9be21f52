/*
 * Holds the JSON fields of an OAuth device authorization response plus an error field. Property
 * names keep the snake_case wire names so a serializer can map them directly.
 */
using DataLayer;
using SaaS.WebUI;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using System.Web.Script.Serialization;

namespace SaaS.WebUI.Services
{
    public class DeviceRegistration
    {
        public string device_code { get; set; }
        public string user_code { get; set; }
        public string verification_uri { get; set; }
        public string verification_uri_complete { get; set; }
        public int expires_in { get; set; }
        public int interval { get; set; }
        public string error { get; set; }

    }

}
