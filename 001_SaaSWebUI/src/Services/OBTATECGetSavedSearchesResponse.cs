/*
 * Response shape for saved searches: status, failure reason, and a list of items, each giving
 * record id, category name, name and description.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECGetSavedSearchesResponse
    {
        public string status { get; set; }
        public string exceptionReason{ get; set; }
        public List<OBTATECSavedSearchItem> srtSavedSearches { get; set; }
    }

    public class OBTATECSavedSearchItem
    {
        public string strRecId;
        public string strCategoryName;
        public string strName;
        public string strDescription;
    }
}
