/*
 * Reports the latest queue entry of an integration as its Status and Comments, or Status
 * "NotFound" with an empty message when there is none.
 */
using System;
using System.Globalization;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        public static IntegrationStatusResponse GetIntegrationStatus(string integrationId, string startDateTime, ISessionContext context)
        {
            DateTime start;
            // The value is parsed with the invariant culture, a time without an offset is taken as
            // UTC, and the result is converted to UTC. A null or unparsable value leaves hasStart
            // false, so no time filter is applied and the newest entry of all is returned.
            bool hasStart = DateTime.TryParse(startDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start);

            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Bradalin_ops_integration_queue", "q"));
                q.AddFields("q.Status", "q.Comments", "q.CreatedDateTime");
                q.AddWhere(r => r.tf["q.IntegrationObjectRecID"] == (DataValue)integrationId);
                if (hasStart)
                {
                    q.AddWhere(r => r.tf["q.CreatedDateTime"] >= (DataValue)start);
                }
                // Newest first with Top 1, so only the single most recent entry from the start
                // time on is read.
                q.AddOrderBy(r => r.tf["q.CreatedDateTime"], MetaDataDefinition.OrderByDirection.Descending);
                q.Top = 1;

                foreach (Record r in q)
                {
                    return new IntegrationStatusResponse
                    {
                        Status = r.tf["q.Status"].GetString(),
                        Message = r.tf["q.Comments"].GetString()
                    };
                }
            }

            return new IntegrationStatusResponse { Status = "NotFound", Message = string.Empty };
        }
    }
}
