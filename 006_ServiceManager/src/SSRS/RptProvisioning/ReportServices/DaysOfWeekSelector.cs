
/*
 * One flag per weekday, marking the days on which a WeeklyRecurrence or MonthlyDOWRecurrence runs.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DaysOfWeekSelector
    {
        public bool Sunday { get; set; }

        public bool Monday { get; set; }

        public bool Tuesday { get; set; }

        public bool Wednesday { get; set; }

        public bool Thursday { get; set; }

        public bool Friday { get; set; }

        public bool Saturday { get; set; }
    }
}
