/*
 * Schedules an integration found by its name instead of its RecId: the name is looked up in the
 * integration table, and the id found is passed to the ScheduleNow overload with two empty strings
 * and false.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        public static string ScheduleNow(string integrationName, ISessionContext context)
        {
            string integrationId = null;
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(new QuerySyntax.Table(integrationTable, "i"));
                query.AddFields("i.RecId");
                query.AddWhere(r => r.tf["i.Name"] == (DataValue)integrationName);
                // If several integrations share the name, the last row read is used; if none
                // matches, the id stays null and ArgumentException is raised.
                foreach (Record record in query)
                {
                    integrationId = record.tf["i.RecId"].GetString();
                }
            }

            if (string.IsNullOrEmpty(integrationId))
            {
                throw new ArgumentException(S._S("Integration {0} was not found.", integrationName), "integrationName");
            }
            return ScheduleNow(integrationId, context, string.Empty, string.Empty, false);
        }
    }
}
