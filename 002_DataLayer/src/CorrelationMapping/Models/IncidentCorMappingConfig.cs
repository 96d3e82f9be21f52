/*
 * Maps each incident attribute to the name of the Incident table column that holds it; the mapping
 * is saved as JSON, and its values are read back as query field names.
 */
namespace DataLayer.CorrelationMapping.Models
{
    public class IncidentCorMappingConfig
    {
        public string IncidentId { get; set; }
        public string IncidentStatus { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Service { get; set; }
        /// <summary>
        /// This is a column name, hence a string, not a date.
        /// </summary>
        public string CreatedDateTime { get; set; }
        public string LastUpdatedDateTime { get; set; }
        public string Priority { get; set; }
        public string Urgency { get; set; }
        public string Impact { get; set; }
        public string Owner { get; set; }
        public string CreatedBy { get; set; }
        public string LastModifiedBy { get; set; }
    }
}
