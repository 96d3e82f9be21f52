
/*
 * Data type of a report parameter, as one of five kinds.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum ParameterTypeEnum
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String
    }
}
