namespace SaaS.WebUI.RestAPI.Model
{
    public class BusinessObjectDetail
    {
        public string RecId { get; set; }
    }
}
