/*
 * Holds the data for one schedule entry. Times and dates are kept as strings, with recurrence
 * counts, a flag for each weekday, and optional day, week and month numbers. ScheduleEntryResult
 * reports what happened to one entry.
 */
namespace SaaS.WebUI.AppSetup
{
    public class ScheduleEntry
    {
        public string ScheduleEntryType { get;set;}
        public string RecId { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool NoEndDate { get; set; }
        public bool AllDayEvent { get; set; }
        public string Name { get; set; }
        public int RecurEvery { get; set; }
        public int RecurEvery1 { get; set; }
        public bool Sunday { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }

        public int? DayNumber { get; set; }
        public int? WeekNumber { get; set; }
        public int? MonthNumber { get; set; }
        public int? MonthNumber1 { get; set; }
        public int? WeekDay { get; set; }

        public bool UseMethod1 { get; set; }
        public bool UseMethod2 { get; set; }
    }

    /// <summary>
    /// Carries the outcome for one entry, with its RecId, an error flag and a message.
    /// </summary>
    public class ScheduleEntryResult
    {
        public string RecId { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
