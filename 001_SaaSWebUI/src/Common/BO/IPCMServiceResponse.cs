/*
 * Holds a service call's error message and response data as strings.
 */
namespace SaaS.WebUI.Common.BO
{
    public class IPCMServiceResponse
    {
        public string ErrorMessage { get; set; }
        public string ResponseData { get; set; }
    }
}
