/*
 * Link from a record to a parent record, each named by table and id; Op starts as AddLink.
 */
namespace SaaS.SAPShared
{
    public class SAPAddLinkItem
    {
        public SAPOp Op { get; set; } = SAPOp.AddLink;

        public string TableRef { get; set; }

        public string Id { get; set; }

        public string ParentTableRef { get; set; }

        public string ParentId { get; set; }
    }
}
