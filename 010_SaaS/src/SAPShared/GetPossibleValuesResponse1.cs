using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class GetPossibleValuesResponse1
    {
        public GetPossibleValuesResponse GetPossibleValuesResponse { get; set; }
    }
}
