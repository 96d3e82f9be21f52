/*
 * Serializable node of a location tree. Each location keeps its parent id and a list of child
 * locations, which starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HEAT.SelfService.Models.Locations
{
    [Serializable]
    public class Location
    {
        public Location()
        {
        }

        public Location(string recId, string parentId, string name)
        {
            RecId = recId;
            ParentId = parentId;
            Name = name;
        }

        public string RecId { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; }

        public List<Location> Items { get; set; } = new List<Location>();

        public IEnumerable<string> GetChildrenIds()
        {
            // Depth-first and pre-order: each child's id comes before the ids of its descendants.
            // The location's own id is not included.
            return Items.SelectMany(i => new[] { i.RecId }.Concat(i.GetChildrenIds()));
        }
    }
}
