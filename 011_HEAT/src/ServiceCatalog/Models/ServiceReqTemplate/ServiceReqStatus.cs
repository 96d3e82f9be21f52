/*
 * Serializable status pairing strRecId with a name, both null by default.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqStatus
    {
        public string strRecId;
        public string strName;
    }
}
