
/*
 * Delivery extension name together with its parameter values, used by subscriptions.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ExtensionSettings
    {
        public string Extension { get; set; }

        public ParameterValueOrFieldReference[] ParameterValues { get; set; }
    }
}
