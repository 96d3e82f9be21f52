
/*
 * Monthly recurrence on chosen weekdays of one week of the month, limited to the selected months.
 * WhichWeekSpecified marks whether WhichWeek was supplied.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class MonthlyDOWRecurrence : RecurrencePattern
    {
        public WeekNumberEnum WhichWeek { get; set; }

        public bool WhichWeekSpecified { get; set; }

        public DaysOfWeekSelector DaysOfWeek { get; set; }

        public MonthsOfYearSelector MonthsOfYear { get; set; }
    }
}
