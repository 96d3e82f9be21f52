/*
 * Shape of a per-tenant incident document: tenant, numeric incident id, record status, text-change
 * flag and nested incident details.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace DataLayer.Mongo.DataBaseModels
{
    public class ISMIncident 
    {
        public ObjectId _id { get; set; }
        public string TenantId { get; set; }
        public int IncidentId { get; set; }
        public string RecordStatus { get; set; }
        public ISMIncidentDetails IncidentDetails { get; set; }
        public bool TextUpdate { get; set; }
    }
}
