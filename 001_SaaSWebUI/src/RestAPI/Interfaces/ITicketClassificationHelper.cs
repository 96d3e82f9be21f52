/*
 * Contract for ticket classification: calling a Neurons API with a token and subject, reading
 * config by layout and form, and listing services and categories.
 */
using DataLayer;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ITicketClassificationHelper
    {
        JArray CallNeuronsAPI(string token, string subject, ISessionContext sessionContext);
        List<JToken> GetTCConfig(string layoutName, string formName, ISessionContext sessionContext);
        List<string> getServiceList(ISessionContext sessionContext);
        List<string> getCategoryList(ISessionContext sessionContext);
    }
}
