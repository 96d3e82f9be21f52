
/*
 * Empty base type under which a ParameterValue is passed in ExtensionSettings.ParameterValues.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ParameterValueOrFieldReference
    {
    }
}
