/*
 * Holds one parameter name paired with its string value.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECDepValItem
    {
        public string strParName;
        public string strParValue;
    }
}
