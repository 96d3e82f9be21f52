/*
 * Result of a save: success flag, error message and the saved record's id.
 */
namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class SaveStoredPromptResponse
    {
        public bool Ok;
        public string Message;
        public string StoredPromptsId;
    }
}
