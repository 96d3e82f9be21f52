using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class AddInfo
    {
        public IctIncidentHead IctHead { get; set; }

        public IctIncidentStatement[] IctStatements { get; set; }

        public IctIncidentPerson[] IctPersons { get; set; }
    }
}
