/*
 * Finds, in a tenant's MLCluster collection, the cluster document that lists a given incident and
 * returns the other incident ids in that cluster.
 */
using DataLayer.Mongo.DataBaseModels;
using ServiceManager.Logging;
using ServiceManager.MongoBase.Interfaces;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SaaS.Shared.Extensions;

namespace DataLayer.Mongo.Repository
{
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IMLClusterRepo))]
    public class MLClusterRepo : IMLClusterRepo
    {
        private readonly IMongoDbContext<MLCluster, Guid> _mongoDBcontext;
        public MLClusterRepo()
        {
            _mongoDBcontext = ServiceFactory.GetService<IMongoDbContext<MLCluster, Guid>>();
        }
        public MLClusterRepo(IMongoDbContext<MLCluster, Guid> _mongoDBBasecontext)
        {
            _mongoDBcontext = _mongoDBBasecontext;
        }
        public List<int> GetClusterIncidents(int incidentId, string tenantId) {
           List<int> mergedIncidentList = new();
            try
            {
                _mongoDBcontext.ChangeDatabase(tenantId, "MLCluster");
                // Blocks on the query; the filter needs both the incident in ClusterIncidents and
                // a matching TenantId.
                MLCluster cluster = Task.Run(() => _mongoDBcontext.GetOneAsync(x => x.ClusterIncidents.Contains(incidentId) && x.TenantId.Equals(tenantId))).Result;
                if (cluster.IsNotNull() && cluster.ClusterIncidents.IsNotNull())
                {
                    mergedIncidentList = cluster.ClusterIncidents.ToList();
                    // Remove drops only the first occurrence, so [5, 7, 9] for incident 7 gives
                    // [5, 9].
                    mergedIncidentList.Remove(incidentId);
                }
                else
                {
                    // A missing cluster is raised as NullReferenceException; like any other
                    // failure it is logged, and the method returns an empty list.
                    throw new NullReferenceException(String.Format("No Cluster found for the IncidentId {0}", incidentId));
                }

            }
            catch (NullReferenceException e) { new LogAccess().LogError("DAT-LYR", SubSystemID.DAT_LAYER_ML_CLUSTER, new LoggingContext("SystemLog"), e, e.Message);}
            catch (Exception e) { new LogAccess().LogError("DAT-LYR", SubSystemID.DAT_LAYER_ML_CLUSTER, new LoggingContext("SystemLog"), e, e.Message);}
            return mergedIncidentList;
        }
    }
}
