// Stands in for the incident clustering (machine-learning inference) server and the MongoDB collection of clusters that
// it writes and MLClusterRepo reads; neither can be had here. Like that server it puts the tenant's correlated incidents
// (the ISMIncident collection of the same database, see ISMIncidentStore) into clusters: the incidents of one category
// form one cluster; an incident without a category is alone in its own; an incident whose record status is Closed (deleted
// or closed in the tenant) is in none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DataLayer.Mongo.DataBaseModels;
using MongoDB.Bson;
using ServiceManager.MongoBase.Interfaces;
using ServiceManager.Service.Common;

namespace MongoDBStandIn
{
	[DefaultServiceImplementation(typeof(IMongoDbContext<MLCluster, Guid>))]
	public class MLClusterStore : InMemoryMongoDbContext<MLCluster>
	{
		public const string IncidentCollection = "ISMIncident";

		public override Task<MLCluster> GetOneAsync(Expression<Func<MLCluster, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.FromResult(Clusters(DatabaseName).FirstOrDefault(filter.Compile()));
		}

		/// <summary>The clusters of the incidents of one tenant database.</summary>
		public static List<MLCluster> Clusters(string databaseName)
		{
			var incidents = InMemoryMongoDbContext<ISMIncident>.Documents(databaseName, IncidentCollection)
				.Where(i => i.TenantId == databaseName)
				.GroupBy(i => i.IncidentId).Select(g => g.Last())
				.Where(i => i.RecordStatus != "Closed");
			return incidents
				.GroupBy(i => string.IsNullOrWhiteSpace(i.IncidentDetails?.Category) ? "#" + i.IncidentId : i.IncidentDetails.Category.Trim().ToLowerInvariant())
				.Select(g => new MLCluster
				{
					ClusterId = g.Key,
					ClusterIncidents = g.Select(i => i.IncidentId).OrderBy(id => id).ToArray(),
					ClusterStatus = "Active",
					TenantId = databaseName,
					Category = g.First().IncidentDetails?.Category,
					ClusterCreationDate = new BsonDateTime(DateTime.UtcNow)
				})
				.ToList();
		}
	}
}
