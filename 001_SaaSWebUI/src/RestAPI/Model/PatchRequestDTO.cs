namespace SaaS.WebUI.RestAPI.Model
{
    public class PatchRequestDTO
    {
        public string PatchApi { get; set; }
    }
}
