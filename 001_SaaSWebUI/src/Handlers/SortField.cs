/*
 * Pairs a field name with a direction string for one sort key.
 */
namespace SaaS.WebUI.Handlers
{
    public class SortField
    {
        public string Field { get; set; }

        public string Direction { get; set; }
    }
}
