/*
 * Summary row for a service request template: record id, name, item, description, subscription id
 * and icon name.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECServiceReqTemplateListItem
    {
        public string strRecId;
        public string strName;
        public string strItem;
        public string strDescription;
        public string strSubscriptionId;
        public string strIconName;
    }
}
