/*
 * Holds the bulk-upload pipeline controller, which has only a shared static logger, and a session
 * context that copies the session key and application ID from an ISessionContext.
 */
using System.Web.Mvc;
using ServiceManager.DataLayer;
using QP = ServiceManager.QueryParameters;
using ServiceManager.Platform;
using ServiceManager.QueryParameters;
using ServiceManager.Logging;
using System.Data.SqlTypes;
using ServiceManager.CentralConfig.Contract;
using DataLayer;


namespace SaaS.WebUI.GenericBulkUpload
{
    public class PipelineController : GBU.IPipelineController
    {

        public PipelineController()
        {
        }

        /// <summary>
        /// Static, so every controller instance shares this one logger.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

   

    }

    public sealed class GenericBulkUploadSessionContext : GBU.IGbuSessionContext
    {

        public GenericBulkUploadSessionContext(ISessionContext sessionContext)
        {
            // Both values are copied once at construction, and the private setters keep them from
            // changing afterwards.
            this.SessionKey = sessionContext.SessionKey();
            this.ApplicationID = sessionContext.ApplicationID();
        }

        public string ApplicationID { get; private set; }
        public string SessionKey { get; private set; }
    }


}
