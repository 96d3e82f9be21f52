/*
 * Response for ReadCompleteIncident, holding only returned errors.
 */
using System;

namespace SaaS.SAPShared
{
    public class ReadCompleteIncidentResponse
    {
        public IctError[] Errors { get; set; }
    }
}
