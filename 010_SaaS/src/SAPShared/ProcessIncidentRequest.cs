using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ProcessIncidentRequest : WebServiceInsertIncidentRequestBase
    {
    }
}
