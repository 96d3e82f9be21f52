
/*
 * How FindItems combines several search conditions: all must match, or any.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum BooleanOperatorEnum
    {
        And,
        Or
    }
}
