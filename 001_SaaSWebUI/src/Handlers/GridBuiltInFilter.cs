/*
 * Holds a grid's built-in filter conditions. filters and Filters read and replace the same list,
 * which starts empty.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Handlers
{
    public class GridBuiltInFilter
    {
        public List<GridBuiltInFilterItem> filters { get; set; } = new List<GridBuiltInFilterItem>();

        public List<GridBuiltInFilterItem> Filters
        {
            get { return filters; }
            set { filters = value; }
        }
    }
}
