/*
 * Sets up one tenant's area on the report server through a ReportingService2005. The area is a
 * folder named after the tenant directly under the root, a shared SQL data source inside that
 * folder, and reports bound to that data source. The order is ProvisionFolders, then
 * CreateConnection, then PublishReport, since each later step writes into the folder and the
 * report binding points at the data source's path. Every path derives from TenantFolder: tenant
 * acme gives /acme, /acme/DataSource and, for a report named Sales, /acme/Sales.
 */
using System;
using System.Linq;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ProvisionReport
    {
        public const string DataSourceName = "DataSource";
        public const string DataSourceExtension = "SQL";

        private readonly ReportingService2005 _service;

        public ProvisionReport(string tenantId, ReportingService2005 service)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                // An empty id is rejected too, since TenantFolder would otherwise be just "/", the
                // root itself.
                throw new ArgumentNullException("tenantId");
            }

            TenantId = tenantId;
            _service = service ?? throw new ArgumentNullException("service");
        }

        public string TenantId { get; }

        public string TenantFolder
        {
            get { return "/" + TenantId; }
        }

        public void ProvisionFolders(bool overwrite)
        {
            // Only the root's direct children of type Folder are checked, and names are compared
            // ignoring case, so an existing "ACME" counts for tenant "acme".
            bool exists = _service.ListChildren("/", false)
                .Any(item => item.Type == ItemTypeEnum.Folder && string.Equals(item.Name, TenantId, StringComparison.OrdinalIgnoreCase));
            if (exists && overwrite)
            {
                // With overwrite the existing folder is deleted here and then recreated by the
                // step below.
                _service.DeleteItem(TenantFolder);
                exists = false;
            }

            if (!exists)
            {
                _service.CreateFolder(TenantId, "/", null);
            }
        }

        public void DeprovisionFolder()
        {
            _service.DeleteItem(TenantFolder);
        }

        public void CreateConnection(string databaseServer, string database, string userName, string password, bool useWindowsAuthentication)
        {
            // For example, server db1 and database T1 give "Data Source=db1;Initial Catalog=T1".
            // Stored credentials are set only when Windows authentication is off.
            var definition = new DataSourceDefinition
            {
                Extension = DataSourceExtension,
                ConnectString = string.Format("Data Source={0};Initial Catalog={1}", databaseServer, database),
                Enabled = true,
                EnabledSpecified = true,
                CredentialRetrieval = useWindowsAuthentication ? CredentialRetrievalEnum.Integrated : CredentialRetrievalEnum.Store,
                UserName = useWindowsAuthentication ? null : userName,
                Password = useWindowsAuthentication ? null : password
            };
            // Overwrite is always true, so a repeated call replaces the tenant's data source.
            _service.CreateDataSource(DataSourceName, TenantFolder, true, definition, null);
        }

        public CatalogItem[] ListReports()
        {
            // Only direct children of the tenant folder that are of type Report are returned, so
            // subfolders and data sources are left out.
            return _service.ListChildren(TenantFolder, false).Where(item => item.Type == ItemTypeEnum.Report).ToArray();
        }

        public byte[] GetReportdefinition(string reportName)
        {
            return _service.GetReportDefinition(TenantFolder + "/" + reportName);
        }

        public Warning[] PublishReport(byte[] definition, string reportName, bool overwrite)
        {
            Warning[] warnings = _service.CreateReport(reportName, TenantFolder, overwrite, definition, null);
            // The report's data source is bound by the name DataSourceName to the shared source
            // that CreateConnection creates. This step runs even when CreateReport returned
            // warnings.
            _service.SetItemDataSources(TenantFolder + "/" + reportName, new[]
            {
                new DataSource { Name = DataSourceName, Item = new DataSourceReference { Reference = TenantFolder + "/" + DataSourceName } }
            });
            return warnings;
        }
    }
}
