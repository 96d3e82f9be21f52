/*
 * Serializable report row plus schedule display data. ToReportItem fills the stored columns,
 * ScheduleId and ServerDST, and leaves DSTShift, Recurrence, Status, FileType and LastRun unset.
 */
using System;

namespace SaaS.WebUI.Report
{
    [Serializable]
    public class ReportItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string GroupName { get; set; }

        public string ParameterValues { get; set; }

        public string PublishedTo { get; set; }

        public string ScheduleId { get; set; }

        public string Schedule { get; set; }

        public string Timezone { get; set; }

        /// <summary>
        /// Stored flag for whether the schedule's start was in daylight saving time in its zone.
        /// </summary>
        public bool DST { get; set; }

        /// <summary>
        /// Whether the server's local zone was in daylight saving time when the row was read.
        /// </summary>
        public bool ServerDST { get; set; }

        public int? DSTShift { get; set; }

        public string Recurrence { get; set; }

        public string Status { get; set; }

        public string FileType { get; set; }

        public string LastRun { get; set; }
    }
}
