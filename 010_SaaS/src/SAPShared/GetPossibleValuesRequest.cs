using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class GetPossibleValuesRequest
    {
        public string IctId { get; set; }
    }
}
