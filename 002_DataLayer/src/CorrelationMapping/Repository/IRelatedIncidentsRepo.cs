/*
 * Contract returning the incidents related to an incident id, each as a string-keyed dictionary.
 */
using System.Collections.Generic;
using SaaS;

namespace DataLayer.CorrelationMapping.Repository
{
    public interface IRelatedIncidentsRepo
    {
        List<Dictionary<string, object>> GetRelatedIncidentsList(string incidentId, ISessionContext sessionContext);
    }
}
