
/*
 * Named data source slot that holds either a full definition or a reference.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DataSource
    {
        public string Name { get; set; }

        public DataSourceDefinitionOrReference Item { get; set; }
    }
}
