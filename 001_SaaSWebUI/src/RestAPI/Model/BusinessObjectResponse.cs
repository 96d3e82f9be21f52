namespace SaaS.WebUI.RestAPI.Model
{
    public class BusinessObjectResponse
    {
        public bool IsCompleted { get; set; }
    }
}
