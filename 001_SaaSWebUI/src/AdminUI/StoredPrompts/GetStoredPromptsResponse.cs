/*
 * Result of listing stored prompts; the controller fills StoredPrompts only on success, leaving Ok
 * false otherwise.
 */
using System.Collections.Generic;
using DataLayer.StoredPrompts.Definition;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class GetStoredPromptsResponse
    {
        public bool Ok;
        public string Message;
        public IList<StoredPrompt> StoredPrompts;
    }
}
