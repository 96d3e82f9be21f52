/*
 * Serializable outcome of a request operation, with separate success flags and separate message
 * fields that are set independently, plus a request list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReq
{
    [Serializable]
    public class ServiceRequestResult
    {
        public bool bSuccess;
        public string strRequestRecId;
        public string strMessage;
        public bool IsSuccess;
        public string ErrorText;
        public List<scServiceReqRequest> ServiceRequests = new List<scServiceReqRequest>();
    }
}
