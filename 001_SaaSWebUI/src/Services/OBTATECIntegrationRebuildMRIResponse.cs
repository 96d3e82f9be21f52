/*
 * MRI rebuild result: status, exception message, time taken, a long record count, an error count
 * and index error messages.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationRebuildMRIResponse
    {
        public string Status { get; set; }
        public string ExceptionMsg { get; set; }
        public int TimeTaken { get; set; }
        public long RecordCount { get; set; }
        public int ErrorCount { get; set; }
        public List<string> IndexErrors { get; set; }
    }
}
