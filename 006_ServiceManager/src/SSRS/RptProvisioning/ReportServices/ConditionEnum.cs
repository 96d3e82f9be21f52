
/*
 * How a SearchCondition matches its value: by containment or by exact equality.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum ConditionEnum
    {
        Contains,
        Equals
    }
}
