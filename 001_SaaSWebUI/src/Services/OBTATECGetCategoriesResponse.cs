/*
 * Response shape carrying status, failure reason and a list of service request categories, each
 * with record id, name and description.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECGetCategoriesResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public List<OBTATECServiceReqCategory> srCategories { get; set; }
    }

    public class OBTATECServiceReqCategory
    {
        public string strRecId;
        public string strName;
        public string strDescription;
    }
}
