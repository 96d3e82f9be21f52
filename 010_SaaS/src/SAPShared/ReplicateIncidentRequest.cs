/*
 * ReplicateIncident request, taking persons, statements and requester from its base.
 */
using System;

namespace SaaS.SAPShared
{
    public class ReplicateIncidentRequest : WebServiceInsertIncidentRequestBase
    {
    }
}
