/*
 * Mongo context for ISMIncident documents keyed by Guid, built on MongoBaseContext with a client
 * created from the "MongoClient" configuration value, which is read once per type.
 */
using System;
using DataLayer.Extensions;
using DataLayer.Mongo.DataBaseModels;
using MongoDB.Driver;
using SaaS.Shared.Configuration;
using ServiceManager.MongoBase;

namespace DataLayer.Mongo.DataBaseContext
{
    public class ISMIncidentDbContext : MongoBaseContext<ISMIncident, Guid>
    {
        private static readonly IConfigurationProvider _config = ConfigurationFactory.GetConfiguration();

        public ISMIncidentDbContext() : base(new MongoClient(_config.GetConfigurationValue("MongoClient")))
        { }

        /// <summary>
        /// Left empty, so nothing beyond the base context's settings is added.
        /// </summary>
        protected override void AddAdditionalSettings(IMongoCollection<ISMIncident> mongoCollection)
        {
        }
    }
}
