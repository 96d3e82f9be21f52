namespace SaaS.WebUI.RestAPI.Model
{
    public class State
    {
        public string CountryName { get; set; }
        public string StateLong { get; set; }
        public string StateShort { get; set; }
    }
}
