/*
 * The HTTP status and body text of one workflow service call.
 */
using System.Net;

namespace HEAT.WebUI.Models
{
    public class NeuronResponse
    {
        public HttpStatusCode status { get; set; }

        public string content { get; set; }
    }
}
