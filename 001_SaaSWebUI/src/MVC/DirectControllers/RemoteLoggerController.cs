/*
 * Receives batches of client-side log entries and writes each message to the server log at info
 * level under the WEB_RTB subsystem. The logging context is built from the current session,
 * reached through an injected ISimpleSessionService. A success object is returned after the batch
 * is processed.
 */
using System.Collections.Generic;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using Newtonsoft.Json;
using SaaS.WebUI.MVC.Exceptions;
using ServerLoggerLogCategory = ServiceManager.Logging.LogCategory;
using ServerLoggerLoggingCategory = ServiceManager.Logging.LoggingCategory;
using HEAT.WebUI;

namespace SaaS.WebUI.MVC.DirectControllers
{
    public class RemoteLoggerController : DirectController
    {
        private ISimpleSessionService sessionService;

        public RemoteLoggerController(ISimpleSessionService sessionService)
        {
            this.sessionService = sessionService;
        }

        protected DataLayer.ISessionContext SessionContext
        {
            get
            {
                // HasSession is evaluated and its value discarded, so whatever its getter does
                // always happens before SessionContext is read.
                _ = sessionService.HasSession;
                return this.sessionService.SessionContext;
            }
        }

        public DirectResult SaveBatch(List<HEAT.WebUI.Models.LogEntity> batch)
        {
            // An empty batch logs nothing and still reports success; a null batch throws when
            // iterated.
            foreach (var entity in batch)
            {
                // SessionContext and its logging context are fetched again for every entry.
                _logger.LogInfo(ServiceManager.Logging.SubSystemID.WEB_RTB, ServiceManager.Logging.LoggingContext.FromSessionContext(this.SessionContext), entity.Message);

            }

            var result = new { success = true };
            return Json(result);
        }

        /// <summary>
        /// One LogAccess instance is shared by all controller instances.
        /// </summary>
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();
    }
}
