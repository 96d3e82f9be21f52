/*
 * Response shape for a validation-list fetch: a status string, a failure reason, and a list of
 * stored and display value pairs.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECFetchSRValListDataResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public List<OBTATECValListValue> validationValuesList { get; set; }
    }

    public class OBTATECValListValue
    {
        public string strRecId;
        public string strStoredValue;
        public string strDisplayValue;
    }
}
