/*
 * Result returned by LinkFieldController.GetLinkFieldSelectData: the grid rows as a string, plus
 * the grid and table they came from.
 */
namespace SaaS.WebUI.Services
{
    public class LinkFieldSelectData
    {
        public string gridData { get; set; }

        public string gridName { get; set; }

        public string tableRef { get; set; }

        public string categoryValue { get; set; }

        public bool IsGscObject { get; set; }
    }
}
