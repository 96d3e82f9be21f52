using System.Net;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ProcessLdapResponse
    {
        public HttpStatusCode Status { get; set; }
        public string MessageId { get; set; }
        public string LdapRequestUri { get; set; }
        public int HttpPollingCount { get; set; }
        public int HttpPollingInterval { get; set; }
    }
}
