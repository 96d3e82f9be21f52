/*
 * Upsert result: status, failure reason, record id and object, plus recordValues listing the
 * record's field values as ObjectFieldValue entries.
 */
using DataLayer;
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationUpsertBOResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public string recId { get; set; }
        public WebServiceBusinessObject obj { get; set; }
        public System.Collections.Generic.List<ObjectFieldValue> recordValues { get; set; }
    }
}
