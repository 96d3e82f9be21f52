/*
 * Deletes the export integrations tied to a schedule. It first gathers the ids of all integrations
 * flagged isExport, then deletes each one whose mapped schedules include the given schedule id.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace ActionShared.Helpers.Integration
{
    public static partial class IntegrationHelper
    {
        public static void deleteExportIntegration(string actionId, string scheduleId, ISessionContext context)
        {
            // an export action's integrations are the export integrations (isExport) mapped to the action's schedule (MapSchedules)
            if (string.IsNullOrEmpty(scheduleId))
                return;
            // The query's connection is disposed before the loop, so the schedule lookups and
            // deletes below each run on their own connections.
            var ids = new List<string>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Bradalin_def_integration", "i"));
                q.AddFields("i.RecId");
                q.AddWhere(r => r.tf["i.isExport"] == (DataValue)true);
                foreach (Record r in q)
                    ids.Add(r.tf["i.RecId"].GetString());
            }
            foreach (var id in ids)
            {
                // Contains is an exact, case-sensitive match against the stored schedule ids.
                if (GetMappedSchedules(id, context).Contains(scheduleId))
                    SaaS.WebUI.Services.IntegrationController.deleteIntegration(id, context);
            }
        }
    }
}
