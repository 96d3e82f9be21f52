/*
 * Returns the ids of incidents clustered with a given incident within a tenant.
 */
using System.Collections.Generic;

namespace DataLayer.Mongo.Repository
{
    public interface IMLClusterRepo
    {
        List<int> GetClusterIncidents(int IncidentId, string TenantId);
    }
}
