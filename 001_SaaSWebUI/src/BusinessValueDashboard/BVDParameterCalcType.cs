/*
 * Three calculation kinds for a parameter: None, Metric and Expression.
 */
namespace SaaS.WebUI.BusinessValueDashboard
{
    public enum BVDParameterCalcType
    {
        None,
        Metric,
        Expression
    }
}
