using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class IctError
    {
        public string ErrorCode { get; set; }

        public string[] Value { get; set; }
    }
}
