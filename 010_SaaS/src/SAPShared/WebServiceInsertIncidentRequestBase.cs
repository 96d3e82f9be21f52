/*
 * Base for incident-creating requests, holding persons, statements and the requester's person id;
 * null arrays are read as empty.
 */
using System;
using System.Linq;

namespace SaaS.SAPShared
{
    public abstract class WebServiceInsertIncidentRequestBase : SAPRequestBase
    {
        public IctIncidentPerson[] IctPersons { get; set; }

        public IctIncidentStatement[] IctStatements { get; set; }

        public string RequesterPersonId { get; set; }

        /// <summary>
        /// Picks the person whose PersonId equals RequesterPersonId, ignoring case; otherwise the
        /// first person, or null when there are none.
        /// </summary>
        public IctIncidentPerson GetRequestorEmployee()
        {
            var persons = IctPersons ?? new IctIncidentPerson[0];
            return persons.FirstOrDefault(p => string.Equals(p.PersonId, RequesterPersonId, StringComparison.OrdinalIgnoreCase))
                ?? persons.FirstOrDefault();
        }

        public IctIncidentStatement[] GetStatements()
        {
            return IctStatements ?? new IctIncidentStatement[0];
        }

        public string GetSAPIncidentId()
        {
            return IctId;
        }
    }
}
