/*
 * Nested incident text and category fields, all held as strings, including the last-updated time
 * and prior category.
 */
namespace DataLayer.Mongo.DataBaseModels
{
    public class ISMIncidentDetails
    {
        public string Subject;
        public string Description { get; set; }
        public string Category { get; set; }
        public string LastUpdatedDateTime { get; set; }
        public string CategoryOld { get; set; }
    }
}
