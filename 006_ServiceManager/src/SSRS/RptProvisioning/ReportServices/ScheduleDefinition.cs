/*
 * When a schedule starts and optionally ends, and which RecurrencePattern subclass drives its
 * repetition.
 */
using System;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ScheduleDefinition : ScheduleDefinitionOrReference
    {
        public DateTime StartDateTime { get; set; }

        public DateTime EndDate { get; set; }

        public bool EndDateSpecified { get; set; }

        public RecurrencePattern Item { get; set; }
    }
}
