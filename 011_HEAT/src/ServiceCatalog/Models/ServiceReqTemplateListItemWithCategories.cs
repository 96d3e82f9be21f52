/*
 * A template list item plus Categories, string-array TopLevelCategories, IsPopular and Favorite
 * flags and strLayoutTableRef; both lists start null, not empty.
 */
using System;
using System.Collections.Generic;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace HEAT.ServiceCatalog.Models
{
    [Serializable]
    public class ServiceReqTemplateListItemWithCategories : ServiceReqTemplateListItem
    {
        public List<string> Categories;
        public List<string[]> TopLevelCategories;
        public bool IsPopular;
        public bool Favorite;
        public string strLayoutTableRef;
    }
}
