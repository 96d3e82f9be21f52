using System.Collections.Generic;

namespace SaaS.WebUI.MetaObject {
    /// <summary>
    /// A query result for the client: the field names once, then one value list per row.
    /// </summary>
    public class JSDataTable {
        public JSDataTable() {
            Fields = new List<string>();
            Rows = new List<List<object>>();
        }

        public List<string> Fields { get; set; }

        public List<List<object>> Rows { get; set; }

        public void addRow(List<object> row) {
            Rows.Add(row);
        }
    }
}
