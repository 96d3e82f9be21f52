/*
 * Exposes read and save operations for self-service dashboard configurations by forwarding each
 * call to static methods on SelfServiceDashboardController, passing along the session context held
 * by the instance. The three reads take a version or record id and return either a list or a
 * single configuration. The save passes a request model and returns the controller's string
 * result. Exceptions from the controller are caught and rethrown, so callers see the same
 * failures.
 */
using SaaS.WebUI.Dashboard.src;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DataLayer;
using SaaS.WebUI.ChangeLoggerHelper;
using ServiceManager.CommonTypes.MasterDefinition;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class SelfServiceDashboardHelper : ISelfServiceDashboardHelper
    {
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;
        private readonly IChangeLogger _changeLogger;

        /// <summary>
        /// The session context is handed to the change logger's SetTxIdInSessionContext here, so
        /// this runs once per instance, before any of the dashboard methods use the same context.
        /// </summary>
        public SelfServiceDashboardHelper(ISessionContextEx sessionContext, IConnection connection, IChangeLogger changeLogger)
        {
            _connection = connection;
            _sessionContext = sessionContext;
            _changeLogger = changeLogger;
            _changeLogger.SetTxIdInSessionContext(sessionContext);
        }

        public List<SelfServiceDashboard> GetSelfServiceDashboard(string version)
        {
            try
            {
                return SelfServiceDashboardController.getSelfServiceDashboard(_sessionContext, version);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public SelfServiceDashboard GetSelfServiceDashboardConfigRecId(string recId)
        {
            try
            {
                return SelfServiceDashboardController.getSelfServiceDashboardConfigRecId(_sessionContext, recId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public List<SelfServiceDashboard> GetSelfServiceDashboardConfigList(string version)
        {
            try
            {
                return SelfServiceDashboardController.getSelfServiceDashboardList(_sessionContext, version);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The argument order to UpdateSelfServiceDashboard is model first and session second, the
        /// reverse of the read calls.
        /// </summary>
        public string SaveSelfServiceDashboard(SelfServiceDashboardRequestModel selfServiceDashboardModel)
        {
            try
            {
                return SelfServiceDashboardController.UpdateSelfServiceDashboard(selfServiceDashboardModel, _sessionContext);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
