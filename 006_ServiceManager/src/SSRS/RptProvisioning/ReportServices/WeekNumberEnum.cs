
/*
 * Which week of the month a MonthlyDOWRecurrence picks, from first through last.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum WeekNumberEnum
    {
        FirstWeek,
        SecondWeek,
        ThirdWeek,
        FourthWeek,
        LastWeek
    }
}
