/*
 * Incident store contract keyed by integer incident id and tenant id, covering read, add, update
 * and delete. Add and update take the incident's value dictionary plus a correlation mapping
 * config, and add alone has no tenant parameter. Every call accepts an optional cancellation
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using DataLayer.Mongo.DataBaseModels;
using DataLayer.CorrelationMapping.Models;

namespace DataLayer.Mongo.Repository
{
    public interface IISMIncidentRepo
    {
        ISMIncident GetIncidentById(int incidentId, string TenantId, CancellationToken cancellationToken = default);
        void AddIncident(Dictionary<string, object> incidentInfo, IncidentCorMappingConfig incCorMapping, int incidentId, CancellationToken cancellationToken = default);
        void UpdateIncident(Dictionary<string, object> incidentInfo, IncidentCorMappingConfig incCorMapping, int incidentId, string tenantId, CancellationToken cancellationToken = default);
        void DeleteIncident(int IncidentId, string TenantId, CancellationToken cancellationToken = default);
    }
}
