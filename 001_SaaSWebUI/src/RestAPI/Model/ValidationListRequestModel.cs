/*
 * Names the field being asked about and the values of its dependent fields, keyed by name.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidationListRequestModel
    {
        public string actualfield { get; set; }
        public IDictionary<string, object> dependent { get; set; }
    }
}
