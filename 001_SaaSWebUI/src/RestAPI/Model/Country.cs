namespace SaaS.WebUI.RestAPI.Model
{
    public class Country
    {
        public string CountryLong { get; set; }
        public string CountryShort { get; set; }
    }
}
