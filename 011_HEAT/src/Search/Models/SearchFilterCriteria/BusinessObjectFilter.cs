/*
 * A named group of field filters; the list starts empty.
 */
using System.Collections.Generic;

namespace HEAT.Search.Models.SearchFilterCriteria
{
    public class BusinessObjectFilter
    {
        public string FilterName { get; set; }

        public List<FieldFilter> FieldFilters { get; set; } = new List<FieldFilter>();
    }
}
