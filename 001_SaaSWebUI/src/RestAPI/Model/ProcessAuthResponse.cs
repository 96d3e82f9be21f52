using System.Net;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ProcessAuthResponse
    {
        public HttpStatusCode Status { get; set; }
        public string RefId { get; set; }
        public string RequestUri { get; set; }
        public int HttpPollingCount { get; set; }
        public int HttpPollingInterval { get; set; }
    }
}
