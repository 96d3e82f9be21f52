/*
 * Serializable list entry for a template. Unlike ServiceReqTemplateExt, its column count is a
 * string and its price a nullable decimal, so a missing price stays null instead of 0.
 * ServiceReqTemplateListItemWithCategories extends it and TemplatesPagingObject pages it.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateListItem
    {
        public string strRecId;
        public string strName;
        public string strItem;
        public string strDescription;
        public string strIcon;
        public string strServiceId;
        public string strEstimation;
        public string strColumnsCount;
        public string strLayoutName;
        public string strConfigOptions;
        public string strSubscriptionId;
        public decimal? price;
        public bool bIsFormOffering;
        public bool bIsAllowAnonymousSubmit;
        public bool bIsExternal;
    }
}
