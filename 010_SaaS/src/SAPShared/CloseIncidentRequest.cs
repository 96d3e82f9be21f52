/*
 * CloseIncident request, adding nothing to the base IctId and header.
 */
using System;

namespace SaaS.SAPShared
{
    public class CloseIncidentRequest : SAPRequestBase
    {
    }
}
