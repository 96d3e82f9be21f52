/*
 * Minimal serializable template reference: just strRecId and a name, both null by default.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class scServiceReqTemplate
    {
        public string strRecId;
        public string strName;
    }
}
