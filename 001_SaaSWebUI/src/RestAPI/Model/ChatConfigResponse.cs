namespace SaaS.WebUI.RestAPI.Model
{
    public class ChatConfigResponse : BusinessObjectResponse
    {
        public string ChatConfigRecId { get; set; }
        public string ChatConfigHeaderRecId { get; set; }
        public string ChatConfigMessageRecId { get; set; }
        public string ChatConfigTextRecId { get; set; }
    }
}
