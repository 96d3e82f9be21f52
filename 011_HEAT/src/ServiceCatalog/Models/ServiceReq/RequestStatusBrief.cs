/*
 * Serializable record id and status pair, shaped the same as RequestBrief.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReq
{
    [Serializable]
    public class RequestStatusBrief
    {
        public string strRecId;
        public string strStatus;
    }
}
