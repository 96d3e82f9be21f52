/*
 * Serializable pair of a request's record id and its status text.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReq
{
    [Serializable]
    public class RequestBrief
    {
        public string strRecId;
        public string strStatus;
    }
}
