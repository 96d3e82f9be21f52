
/*
 * Monthly recurrence on the days given as text, within the selected months.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class MonthlyRecurrence : RecurrencePattern
    {
        public string Days { get; set; }

        public MonthsOfYearSelector MonthsOfYear { get; set; }
    }
}
