/*
 * Settable implementation of IRequestResponse, holding a status string and a message string.
 */
using SaaS.WebUI.RestAPI.Interfaces;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class RequestResponse : IRequestResponse
    {
        public string status { get; set; }

        public string message { get; set; }
    }
}
