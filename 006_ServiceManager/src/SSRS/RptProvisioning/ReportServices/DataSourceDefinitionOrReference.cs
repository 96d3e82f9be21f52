
/*
 * Common base that lets DataSource.Item hold a DataSourceDefinition or a DataSourceReference.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DataSourceDefinitionOrReference
    {
    }
}
