/*
 * Renders a plain-text diagnostic of logging setup as an HTML page. Page_Load takes the session
 * context that request handling has stored in Context.Items and hands it to DumpLogDiagnostics.
 * DumpLogDiagnostics reports the application ID and its AppServer log level, which GetLogLevel
 * reads from the LoggingConfiguration table. It also reports the logging settings file location
 * and the configAPI URL found in that file, then emits one test message at each log level. Errors
 * in either method are logged through the shared static _logger rather than thrown.
 */
using System;
using System.Text;
using System.Web;
using System.Data;
using SaaS.WebUI.LogHelper;
using ServiceManager.Logging;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    public partial class LoggingDiagnostics : System.Web.UI.Page
    {
        /// <summary>
        /// When no session context is stored for the request, null is passed, which yields the stop
        /// message.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            ISessionContext sessionContext = null;
            if (this.Context.Items.Contains(ContextConst.SessionContext))
            {
                sessionContext = (SessionContext)this.Context.Items[ContextConst.SessionContext];
            }
   
            string result = DumpLogDiagnostics(sessionContext);
            // Converts each CRLF to an HTML line break so the StringBuilder lines show as separate
            // lines in the browser.
            result = result.Replace("\r\n", "<BR>\r\n");
            Response.Write(result);
        }

        /// <summary>
        /// Returns text instead of writing it, so Page_Load controls how it is rendered. Any
        /// exception becomes an exception caught message in the returned text.
        /// </summary>
        public string DumpLogDiagnostics(ISessionContext sessionContext)
        {
            // Without a session there is no application ID to query the log level for.
            if (sessionContext == null)
            {
                return "Can't determine app-ID, so no log level assumed. Stopping.";
            }

            try
            {
                LogAccess myLog = new LogAccess();
                StringBuilder myString = new StringBuilder();
                myString.AppendLine("App-ID: " + sessionContext.ApplicationID());
                // AppServer is the service name matched against the ServiceName column. Any other
                // service's level is not shown.
                myString.AppendLine("LogLevel for app: " + GetLogLevel(sessionContext.ApplicationID(), "AppServer"));

                var vvv = GetBRADALINLoggingConfig();
                string filePath = vvv.FilePath;
                myString.AppendLine("BRADALIN Config Location: " + filePath);
                bool found = false;
                // Scans appSettings for the first ConfigureServiceAPI_ws_url key and stops there.
                // The found flag records whether the fallback message is needed.
                foreach (System.Configuration.KeyValueConfigurationElement kvce in vvv.AppSettings.Settings)
                {
                    if (kvce.Key == "ConfigureServiceAPI_ws_url")
                    {
                        myString.AppendLine("URL for configAPI: " + kvce.Value);
                        found = true;
                        break;
                    }
                }
                if (found == false)
                {
                    myString.AppendLine("Could not find URL for configAPI!");
                }

                myString.AppendLine("LogHelper.CheckLoggingEnabled: " + LogHelper.LogHelper.IsLoggingEnabled);
                myString.AppendLine("Logging one message for each log level...");
                // Each test message is written through the shared logging API at one level, from
                // debug to fatal. Which of them reach the log depends on the configured level.
                LoggingContext logContext = LoggingContext.FromSessionContext(sessionContext);
                myLog.LogDebug("ASLoggingDiagnostics", SubSystemID.AS , logContext, "Test Log message-DEBUG","internal");
                myLog.LogInfo("ASLoggingDiagnostics", SubSystemID.AS, logContext, "Test Log message-INFO","internal");
                myLog.LogWarn("ASLoggingDiagnostics", SubSystemID.AS, logContext, "Test Log message-WARN","internal");
                myLog.LogError("ASLoggingDiagnostics", SubSystemID.AS, logContext, "Test Log message-ERROR","internal");
                myLog.LogFatal("ASLoggingDiagnostics", SubSystemID.AS, logContext, "Test Log message-FATAL","internal");
                myString.AppendLine("...Logged one each for debug, error, fatal, info, and warn");

                return myString.ToString();
            }
            catch (Exception ex)
            {
                // The exception is also written to the log, while only its Message reaches the
                // page.
                _logger.LogError("Exception in DumpLogDiagnostics : ", ex);
                return "exception caught: " + ex.Message;
            }
        }

        /// <summary>
        /// Authenticates as the given application and reads every LoggingConfiguration row, keeping
        /// the LogLevel of the matching service. It returns OFF when no row matches or when any
        /// step throws.
        /// </summary>
        private string GetLogLevel(string AppId, string ServiceName)
        {
            string retval = "OFF";
            try
            {
                bool checkLogin = false;
                var _context = ContextConverter.Convert(System.Web.HttpContext.Current);
                using (var connectionData = new Connection(new SessionContext(ManagementInstance.AuthenticateAPI(AppId, checkLogin), _context)))
                {
                    var logConfigTable = new QuerySyntax.Table("LoggingConfiguration", "logConfigTable");
                    Query query = new Query();
                    query.Connection = connectionData;
                    query.AddTable(logConfigTable);
                    query.AddField("logConfigTable.LogLevel");
                    query.AddField("logConfigTable.ServiceName");

                    // Every row is read even after a match, so if several rows share the service
                    // name, the last one read wins.
                    foreach (Record r in query)
                    {
                        var nextServiceName = r.tf["logConfigTable.ServiceName"].GetString();
                        // Comparing lowercased strings makes the match case-insensitive, so
                        // appserver matches AppServer.
                        if (nextServiceName.ToLower() == ServiceName.ToLower())
                        {
                            retval = r.tf["logConfigTable.LogLevel"].GetString();
                        }
                    }                   
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception in GetLogLevel : ", ex);
            }
           
            return retval;
        }

        /// <summary>
        /// Opens BRADALINLoggingSettings.config from the application base directory as a standalone
        /// configuration, separate from the site's web.config.
        /// </summary>
        private System.Configuration.Configuration GetBRADALINLoggingConfig()
        {
            string bradalinLogSettingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRADALINLoggingSettings.config");
            System.Configuration.Configuration bradalinConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = bradalinLogSettingsPath }, System.Configuration.ConfigurationUserLevel.None);
            return bradalinConfig;
        }

        /// <summary>
        /// Static, so one LogAccess instance is shared by all page instances and requests.
        /// </summary>
        private static LogAccess _logger = new LogAccess();
    }
}
