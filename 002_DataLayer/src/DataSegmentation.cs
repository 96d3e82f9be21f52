/*
 * Holds a table reference and named DSObjectData entries, starting with an empty dictionary.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class DataSegmentation
    {
        public string tableRef { get; set; }
        public Dictionary<string, DSObjectData> objects { get; set; } = new Dictionary<string, DSObjectData>();
    }
}
