/*
 * One add or update of a record named by table and id, with field name and value pairs; Op
 * defaults to Add, the enum's zero value.
 */
using System.Collections.Generic;

namespace SaaS.SAPShared
{
    public class SAPUpdateItem
    {
        public SAPOp Op { get; set; }

        public string TableRef { get; set; }

        public string Id { get; set; }

        public IEnumerable<KeyValuePair<string, object>> Values { get; set; }
    }
}
