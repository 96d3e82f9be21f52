
/*
 * Recurrence repeating every MinutesInterval minutes, so 30 means every half hour.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class MinuteRecurrence : RecurrencePattern
    {
        public int MinutesInterval { get; set; }
    }
}
