/*
 * Copies a tenant's reports into a staging tenant on the same report server. The constructor
 * builds two connection descriptions from one source record: a staging one with database and
 * report-user credentials under the staging tenant id, and a production one with only the server,
 * superuser credentials and the original tenant id. provisionReport creates the staging folders
 * and data connection, then publishes every production report definition there. DeprovisionReport
 * removes the staging folder again.
 */
using CentralConfig.Contract;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using SaaS.WebUI.Report;
using HEAT.ServiceHelpers.Report;
using System.Configuration;
using System.Web.Configuration;
using System;

namespace SaaS.WebUI.Staging
{
    public class StagingReportProvision
    {
        public TenantReportsDatabase stagingServer {
            get;
            set;
        }

        public TenantReportsDatabase productionServer
        {
            get;
            set;
        }

        public string GetReportServerDir()
        {
            // Returns an empty string rather than null when the setting is missing or empty, so
            // the proxy always receives a string.
            return string.IsNullOrEmpty(ConfigurationManager.AppSettings["ReportServerDir"]) ? "" : ConfigurationManager.AppSettings["ReportServerDir"];
        }

        /// <summary>
        /// Starts as http, but the constructor always replaces it with the protocol from
        /// ReportHelper.GetProtocol.
        /// </summary>
        public String protocol = "http";

        public StagingReportProvision(TenantReportsDatabase tenantReportServer,string stagingTenantId)
        {
			stagingServer = new TenantReportsDatabase();
            stagingServer.ReportServer = tenantReportServer.ReportServer;
            stagingServer.ReportsSuperUser = tenantReportServer.ReportsSuperUser;
            stagingServer.ReportsSuperUserPassword = tenantReportServer.ReportsSuperUserPassword;          
            stagingServer.ReportsUser = tenantReportServer.ReportsUser;
            stagingServer.ReportsPassword = tenantReportServer.ReportsPassword;
			stagingServer.TenantDatabaseServer = tenantReportServer.TenantDatabaseServer;
			stagingServer.TenantId = stagingTenantId;
        

			//Needed only for creating connection
            stagingServer.TenantDb = StagingUtilities.setTargetDBName("",tenantReportServer.TenantDb);
			

			// Only the server, superuser credentials and tenant id are set, because the production
			// side is only read from: listing reports and fetching their definitions.
			productionServer = new TenantReportsDatabase();
			productionServer.ReportServer = tenantReportServer.ReportServer;
            productionServer.ReportsSuperUser = tenantReportServer.ReportsSuperUser;
            productionServer.ReportsSuperUserPassword = tenantReportServer.ReportsSuperUserPassword;    
            productionServer.TenantId = tenantReportServer.TenantId;
          
            protocol = global::HEAT.ServiceHelpers.Report.ReportHelper.GetProtocol();
        }

        public void provisionReport()
        {
            //provisioning stagin folder
            SSRSProxy stagingProxy = new ReportProvisionProxy(stagingServer.ReportsSuperUser, stagingServer.ReportsSuperUserPassword, stagingServer.ReportServer,protocol,GetReportServerDir());
            // The proxy is cast to ReportingService2005, so the object ReportProvisionProxy
            // creates must be one, or the cast throws InvalidCastException.
            ProvisionReport stagingProvision = new ProvisionReport(stagingServer.TenantId, (ReportingService2005)stagingProxy);
            stagingProvision.ProvisionFolders(true);

            //creating connection
            bool overrideConnection = WebConfigurationManager.AppSettings["UseWindowsAuthForSSRS"] == "true"; 
            stagingProvision.CreateConnection(stagingServer.TenantDatabaseServer, stagingServer.TenantDb, stagingServer.ReportsUser, stagingServer.ReportsPassword, overrideConnection);

            //For reports
            SSRSProxy productionProxy = new ReportProvisionProxy(productionServer.ReportsSuperUser, productionServer.ReportsSuperUserPassword, productionServer.ReportServer, protocol, GetReportServerDir());
            ProvisionReport productionProvision = new ProvisionReport(productionServer.TenantId, (ReportingService2005)productionProxy);

            // Runs only after the staging folders and connection are created. Each production
            // report is copied under its own name: its raw definition bytes are published
            // unchanged into the staging tenant.
            foreach (CatalogItem cl in productionProvision.ListReports())
            {
                byte[] definition = productionProvision.GetReportdefinition(cl.Name);
                stagingProvision.PublishReport(definition,cl.Name, true);

            }
        }

        public void DeprovisionReport()
        {
            SSRSProxy proxy = new ReportProvisionProxy(stagingServer.ReportsSuperUser, stagingServer.ReportsSuperUserPassword, stagingServer.ReportServer, protocol, GetReportServerDir());
            ProvisionReport report = new ProvisionReport(stagingServer.TenantId, (ReportingService2005)proxy);
            // Uses only the staging credentials and tenant id, so the production reports stay in
            // place.
            report.DeprovisionFolder();
        }
    }
}
