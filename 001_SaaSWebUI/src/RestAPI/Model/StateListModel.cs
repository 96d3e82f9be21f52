using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class StateListModel
    {
        public List<State> States { get; set; }
    }
}
