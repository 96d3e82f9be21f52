/*
 * Holds one row of the correlation mapping table; its IncidentCorrelationMapping column stores the
 * incident field mapping as a JSON string.
 */
using System;

namespace DataLayer.CorrelationMapping.Models
{
    public class CorrelationMappingConfig
    {
        public string RecId { get; set; }
        public string IncidentCorrelationMapping { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastModDateTime { get; set; }
        public string CreatedBy { get; set; }
        public string LastModBy { get; set; }
    }
}
