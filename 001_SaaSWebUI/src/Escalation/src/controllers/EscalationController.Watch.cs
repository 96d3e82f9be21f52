/*
 * Reads the schedule link stored on one escalation watch record. GetScheduleIdFromWatch opens its
 * own connection, selects only that link field, filters on RecId and returns the value from the
 * first row as a string.
 */
using DataLayer;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationController
    {
        private const string WatchTableRef = "Bradalin_data_escalation_watch#";
        private const string WatchScheduleField = "EscScheduleLink_RecID";

        public string GetScheduleIdFromWatch(string escalationWatchRecId)
        {
            // A null or empty id returns null without opening a connection.
            if (string.IsNullOrEmpty(escalationWatchRecId))
            {
                return null;
            }

            using (var conn = new Connection(context))
            {
                var query = new ObjectQuery(context, false);
                var table = query.AddTable(WatchTableRef);
                query.Connection = conn;
                query.AddField(WatchTableRef, WatchScheduleField, null);
                query.AddWhere(r => r.of[table, "RecId"] == escalationWatchRecId, false);
                // The return inside the loop means only the first row is read; when no row
                // matches, the loop never runs and null is returned.
                foreach (Record r in query)
                {
                    return EscalationHelper.ReadStr(r.of[table, WatchScheduleField]);
                }
            }

            return null;
        }
    }
}
