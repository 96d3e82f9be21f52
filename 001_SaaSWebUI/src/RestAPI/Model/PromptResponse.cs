using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Model
{
    public class PromptResponse
    {
        public IEnumerable<PromptData> PromptParams { get; set; }
        public IDictionary<string, IEnumerable<ValidatedField>> ValidatedFields { get; set; }
    }
}
