/*
 * Fetches the incident whose sapIncidentGuid equals the given value and returns its RecId, number,
 * status, subject and sapPriority, keyed by field name.
 */
using System.Collections.Generic;
using DataLayer;
using static DataLayer.QuerySyntax;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public partial class SAPIntegrationService
    {
        private static readonly string[] IncidentInfoFields = { "RecId", "IncidentNumber", "Status", "sapIncidentGuid", "Subject", "sapPriority" };

        internal bool TryGetIncidentInfo(string sapIncidentGuid, out IDictionary<string, object> incidentInfo)
        {
            incidentInfo = null;
            // A null or empty guid returns false before any connection is opened.
            if (string.IsNullOrEmpty(sapIncidentGuid))
            {
                return false;
            }

            using (var connection = new Connection(CurrentSessionContext))
            {
                var query = new Query(null);
                query.Connection = connection;
                query.AddTable(new Table("Incident", "Incident"));
                query.AddFields(IncidentInfoFields);
                query.AddWhere(r => r.tf["sapIncidentGuid"] == sapIncidentGuid);
                // Values keep their raw type from GetValue instead of being turned into strings.
                // The first row wins, and incidentInfo is set only once the dictionary is full, so
                // it stays null when nothing matches.
                foreach (var record in query)
                {
                    var info = new Dictionary<string, object>();
                    foreach (var field in IncidentInfoFields)
                    {
                        info[field] = record.tf[field].GetValue();
                    }
                    incidentInfo = info;
                    return true;
                }
            }

            return false;
        }
    }
}
