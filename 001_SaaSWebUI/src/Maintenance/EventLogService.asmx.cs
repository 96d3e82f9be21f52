/*
 * Exposes GetEventLogRecords as a web method callable from script, passing every argument straight
 * to EventLogController and returning its result unchanged.
 */
using System.Web;
using System.Web.Services;

namespace SaaS.WebUI.Maintenance
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class EventLogService : System.Web.Services.WebService
    {
        [WebMethod]
        public EventLogData GetEventLogRecords(string appId, int start, int limit, string sort, string dir, string filter)
        {
            return EventLogController.GetEventLogRecords(appId, start, limit, sort, dir, filter );
        }


    }
}
