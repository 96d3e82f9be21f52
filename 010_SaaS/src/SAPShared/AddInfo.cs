/*
 * Incident payload of an AddInfo request: its header, text statements and persons.
 */
using System;

namespace SaaS.SAPShared
{
    public class AddInfo
    {
        public IctIncidentHead IctHead { get; set; }

        public IctIncidentStatement[] IctStatements { get; set; }

        public IctIncidentPerson[] IctPersons { get; set; }
    }
}
