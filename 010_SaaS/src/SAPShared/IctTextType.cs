using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class IctTextType
    {
        public string TextType { get; set; }

        public string Description { get; set; }
    }
}
