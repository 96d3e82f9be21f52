/*
 * Request payload for running a webhook: the body text and whether to save.
 */
namespace SaaS.WebUI.Webhooks.Models
{
    public class ExecuteRequestBody
    {
        public string Body { get; set; }

        public bool ShouldSave { get; set; }
    }
}
