
/*
 * Whether a report parameter has a valid value, or what blocks it.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum ParameterStateEnum
    {
        HasValidValue,
        MissingValidValue,
        HasOutstandingDependencies,
        DynamicValuesUnavailable
    }
}
