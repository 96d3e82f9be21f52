using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class AddInfoResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
