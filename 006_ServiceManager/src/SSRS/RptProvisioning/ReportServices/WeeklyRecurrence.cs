
/*
 * Repeats every WeeksInterval weeks on the selected weekdays; WeeksIntervalSpecified marks whether
 * the interval was supplied.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class WeeklyRecurrence : RecurrencePattern
    {
        public int WeeksInterval { get; set; }

        public bool WeeksIntervalSpecified { get; set; }

        public DaysOfWeekSelector DaysOfWeek { get; set; }
    }
}
