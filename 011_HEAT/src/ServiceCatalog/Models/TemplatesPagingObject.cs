/*
 * A page of template list items: Templates, an empty list by default, and a separately set
 * TotalCount.
 */
using System;
using System.Collections.Generic;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace HEAT.ServiceCatalog.Models
{
    [Serializable]
    public class TemplatesPagingObject
    {
        public List<ServiceReqTemplateListItem> Templates { get; set; } = new List<ServiceReqTemplateListItem>();

        public int TotalCount { get; set; }
    }
}
