using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestSystemGuidResponse
    {
        public IctError[] Errors { get; set; }

        public string SystemGuid { get; set; }
    }
}
