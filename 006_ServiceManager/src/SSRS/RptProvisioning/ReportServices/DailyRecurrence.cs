
/*
 * Recurrence repeating every DaysInterval days, so 2 means every other day.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DailyRecurrence : RecurrencePattern
    {
        public int DaysInterval { get; set; }
    }
}
