/*
 * Holds the unique key names, the records as lists of field values, and a purge type.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Model
{
    public class UpsertRequestModel
    {
        public List<string> UniqueKeys { get; set; }
        public List<List<ObjectFieldValue>> Recordset { get; set; }
        public PurgeType PurgeType { get; set; }
    }
}
