namespace SaaS.WebUI.RestAPI.Model
{
    public class MessageStatus
    {
        public bool IsSuccess { get; set; }
        public string StatusCode { get; set; }
        public string message { get; set; }
    }
}
