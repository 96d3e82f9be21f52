using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class CloseIncidentRequest : SAPRequestBase
    {
    }
}
