/*
 * A shared schedule as GetScheduleProperties returns it: its id, name, definition, description and
 * creator, its next and last run times with Specified flags, whether anything references it, and
 * its state as text.
 */
using System;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class Schedule
    {
        public string ScheduleID { get; set; }

        public string Name { get; set; }

        public ScheduleDefinition Definition { get; set; }

        public string Description { get; set; }

        public string Creator { get; set; }

        public DateTime NextRunTime { get; set; }

        public bool NextRunTimeSpecified { get; set; }

        public DateTime LastRunTime { get; set; }

        public bool LastRunTimeSpecified { get; set; }

        public bool ReferencesPresent { get; set; }

        public string State { get; set; }
    }
}
