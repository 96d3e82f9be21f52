/*
 * Person on an incident, with internal and external ids, name and email.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctIncidentPerson
    {
        public string PersonId { get; set; }

        public string PersonIdExt { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }
    }
}
