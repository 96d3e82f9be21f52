/*
 * Adds a Payload string and a constructor that sets IsSuccess, Message and Payload; message and
 * payload default to null.
 */
namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public partial class WebhookResponseModel
    {
        public WebhookResponseModel(bool success, string message = null, string payload = null)
        {
            IsSuccess = success;
            Message = message;
            Payload = payload;
        }

        public string Payload { get; set; }
    }
}
