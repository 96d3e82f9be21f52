
/*
 * User name and password to supply for one named data source.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DataSourceCredentials
    {
        public string DataSourceName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
