
/*
 * Named parameter value with a display label, sent to reports and subscriptions.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ParameterValue : ParameterValueOrFieldReference
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Label { get; set; }
    }
}
