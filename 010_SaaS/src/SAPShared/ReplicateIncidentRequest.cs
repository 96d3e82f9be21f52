using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ReplicateIncidentRequest : WebServiceInsertIncidentRequestBase
    {
    }
}
