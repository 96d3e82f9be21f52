/*
 * Submit result wrapping the submitted request's data with status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECSubmitRequestResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public OBTATECServiceReqRequest reqData { get; set; }
    }
}
