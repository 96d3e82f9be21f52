/*
 * Declares lookups that return values for a baseline parameter, or for a parameter name and
 * period.
 */
namespace HEAT.ServiceCatalog.Internal
{
    public interface IBVDValueResolver
    {
        object GetBaselineValue(string baselineParam);

        object GetParamValue(string paramName, string period);
    }
}
