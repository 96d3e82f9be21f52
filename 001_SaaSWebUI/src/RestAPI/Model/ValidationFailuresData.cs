/*
 * Carries validation failure messages as a list of strings.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidationFailuresData
    {
        public List<string> ValidationFailures { get; set; }
    }
}
