/*
 * One built-in grid filter condition: the field reference, comparison, raw value and value type
 * that GridData2 reads.
 */
namespace SaaS.WebUI.Handlers
{
    public class GridBuiltInFilterItem
    {
        public string Field { get; set; }

        public string Comparison { get; set; }

        public object Value { get; set; }

        public string Type { get; set; }
    }
}
