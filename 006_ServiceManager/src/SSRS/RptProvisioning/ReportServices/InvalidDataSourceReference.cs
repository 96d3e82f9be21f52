
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class InvalidDataSourceReference : DataSourceDefinitionOrReference
    {
    }
}
