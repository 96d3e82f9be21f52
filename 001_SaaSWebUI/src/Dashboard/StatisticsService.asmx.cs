/*
 * Script-callable web service that declares no web methods of its own and only derives from
 * AdminUiWebService.
 */
using System.Web.Services;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Dashboard
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class StatisticsService : AdminUiWebService
    {
        public StatisticsService()
        {
        }
    }
}
