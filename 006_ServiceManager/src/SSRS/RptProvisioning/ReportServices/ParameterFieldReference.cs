
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ParameterFieldReference : ParameterValueOrFieldReference
    {
        public string ParameterName { get; set; }

        public string FieldAlias { get; set; }
    }
}
