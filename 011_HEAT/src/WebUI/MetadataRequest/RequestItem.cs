/*
 * A metadata request: its kind, the entity named, and a further request item held as
 * FutureRequest.
 */
using System;

namespace HEAT.WebUI.MetadataRequest
{
    [Serializable]
    public class RequestItem
    {
        public MetadataRequestType Type { get; set; }

        public string EntityName { get; set; }

        public RequestItem FutureRequest { get; set; }
    }
}
