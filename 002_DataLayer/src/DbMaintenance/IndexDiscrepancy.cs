/*
 * Records one index mismatch: index name, kind, description and table reference.
 */
namespace DataLayer.DbMaintenance {
    internal sealed class IndexDiscrepancy {
        public string IndexName { get; set; }
        public IndexDiscrepancyType DiscrepancyType { get; set; }
        public string DiscrepancyText { get; set; }
        public string TableRef { get; set; }
    }
}
