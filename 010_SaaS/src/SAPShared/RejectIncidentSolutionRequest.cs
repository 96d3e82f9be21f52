using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RejectIncidentSolutionRequest : SAPRequestBase
    {
    }
}
