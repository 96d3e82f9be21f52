/*
 * Holds a service request parameter as a name and value string.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECServiceReqParam
    {
        public string strName;
        public string strValue;
    }
}
