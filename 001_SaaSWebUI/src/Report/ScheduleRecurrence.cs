/*
 * Lists the ways a report schedule can recur, with None as zero.
 */
namespace SaaS.WebUI.Report
{
    public enum ScheduleRecurrence
    {
        None = 0,
        Once = 1,
        Hourly = 2,
        Daily = 3,
        Weekly = 4,
        Monthly = 5
    }
}
