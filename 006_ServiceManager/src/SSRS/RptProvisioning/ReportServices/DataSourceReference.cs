
/*
 * Points at a shared data source by its path, such as /acme/DataSource.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DataSourceReference : DataSourceDefinitionOrReference
    {
        public string Reference { get; set; }
    }
}
