using SaaS.WebUI.RestAPI.Model;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ISelfServiceDashboardHelper
    {
        /// <summary>
        /// get FSD configuration based on version number
        /// </summary>
        /// <param name="version">Saas or OnPrem version number</param>
        /// <returns>List of Self Service Dashboard records</returns>
        List<SelfServiceDashboard> GetSelfServiceDashboard(string version);

        /// <summary>
        /// Get details of a FSD config record by its RecId
        /// </summary>
        /// <param name="recId">BO Record id</param>
        /// <returns>Self service dashboard bo</returns>
        SelfServiceDashboard GetSelfServiceDashboardConfigRecId(string recId);

        /// <summary>
        /// get FSD configuration based on version number
        /// </summary>
        /// <param name="version">Saas or OnPrem version number</param>
        /// <returns>List of Self Service Dashboard records</returns>
        List<SelfServiceDashboard> GetSelfServiceDashboardConfigList(string version);

        /// <summary>
        /// Method to save detail FSD configuration
        /// </summary>
        /// <param name="selfServiceDashboardModel">Self Service Dashboard configuration details</param>
        /// <returns>RecId of newly created Selfservice Dashboard config</returns>
        string SaveSelfServiceDashboard(SelfServiceDashboardRequestModel selfServiceDashboardModel);
    }
}
