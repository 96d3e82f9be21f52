/*
 * Pairs an HTTP status code with a string content body.
 */
using System.Net;

namespace SaaS.WebUI.RestAPI.Model
{
    public class TrustedAgentResponse
    {
        public HttpStatusCode status { get; set; }
        public string content { get; set; }
    }
}
