/*
 * Result of looking up one stored prompt; on failure Ok stays false and StoredPrompt unset.
 */
using DataLayer.StoredPrompts.Definition;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class GetStoredPromptResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public IStoredPrompt StoredPrompt { get; set; }
    }
}
