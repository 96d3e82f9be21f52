/*
 * Response shape wrapping one service request's data with status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECGetRequestDataResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public OBTATECServiceReqRequest reqData { get; set; }
    }
}
