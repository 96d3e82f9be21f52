/*
 * Mongo document for one cluster: an ObjectId key, integer cluster incidents, string id, status,
 * tenant and category, and a BSON creation date.
 */
using MongoDB.Bson;

namespace DataLayer.Mongo.DataBaseModels
{
    public class MLCluster
    {
        public ObjectId _id { get; set; }
        public int[] ClusterIncidents { get; set; }
        public string ClusterId { get; set; }
        public string ClusterStatus { get; set; }
        public string TenantId { get; set; }
        public string Category { get; set; }
        public BsonDateTime ClusterCreationDate { get; set; }
    }
}
