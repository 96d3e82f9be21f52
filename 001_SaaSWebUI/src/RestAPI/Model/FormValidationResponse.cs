using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class FormValidationResponse
    {
        public bool isValid { get; set; } = true;
        public List<ValidationResponse> BusinessRuleValidationResponse { get; set; } = new List<ValidationResponse>();
        public List<ValidationResponse> ValidationRuleResponse { get; set; } = new List<ValidationResponse>();
        public PromptResponse promptResponse { get; set; }
    }
}
