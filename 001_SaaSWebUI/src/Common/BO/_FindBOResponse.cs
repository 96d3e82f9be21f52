/*
 * Pairs a status string with a WebServiceBusinessObject result.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Common.BO
{
    public class _FindBOResponse
    {
        public string status;
        public WebServiceBusinessObject obj;
    }
}
