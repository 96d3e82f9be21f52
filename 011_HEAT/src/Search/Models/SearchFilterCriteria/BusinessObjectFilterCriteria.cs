/*
 * Top-level filter criteria holding a list of named filters, which starts empty.
 */
using System.Collections.Generic;

namespace HEAT.Search.Models.SearchFilterCriteria
{
    public class BusinessObjectFilterCriteria
    {
        public List<BusinessObjectFilter> Filters { get; set; } = new List<BusinessObjectFilter>();
    }
}
