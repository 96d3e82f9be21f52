
/*
 * One allowed value of a report parameter, with its display label.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ValidValue
    {
        public string Label { get; set; }

        public string Value { get; set; }
    }
}
