/*
 * Serializable trio of strings: strRecId, a name and strSubscriptionRecId, all null by default.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateSubscriptionData
    {
        public string strRecId;
        public string strName;
        public string strSubscriptionRecId;
    }
}
