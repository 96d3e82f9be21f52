using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class CountryListModel
    {
        public List<Country> Countries { get; set; }
    }
}
