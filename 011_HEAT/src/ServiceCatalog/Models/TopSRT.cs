/*
 * Serializable display record with Id, Description, DisplayName and ImageUrl string properties.
 */
using System;

namespace HEAT.ServiceCatalog.Models
{
    [Serializable]
    public class TopSRT
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string ImageUrl { get; set; }
    }
}
