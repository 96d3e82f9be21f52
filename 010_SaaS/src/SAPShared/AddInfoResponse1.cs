using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class AddInfoResponse1
    {
        public AddInfoResponse AddInfoResponse { get; set; }
    }
}
