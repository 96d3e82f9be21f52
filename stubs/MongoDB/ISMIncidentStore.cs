// Stands in for the MongoDB collection of the incidents that incident correlation copies from the tenant database
// (ISMIncidentRepo): an in-memory collection, see InMemoryMongoDbContext.
using System;
using DataLayer.Mongo.DataBaseModels;
using ServiceManager.MongoBase.Interfaces;
using ServiceManager.Service.Common;

namespace MongoDBStandIn
{
	[DefaultServiceImplementation(typeof(IMongoDbContext<ISMIncident, Guid>))]
	public class ISMIncidentStore : InMemoryMongoDbContext<ISMIncident>
	{
	}
}
