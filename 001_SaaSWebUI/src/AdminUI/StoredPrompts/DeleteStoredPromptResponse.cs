/*
 * Result of a stored prompt delete: success flag, message and in-use details.
 */
namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class DeleteStoredPromptResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
    }
}
