using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class IctPersonMap
    {
        public string PersonId { get; set; }

        public string PersonIdExt { get; set; }
    }
}
