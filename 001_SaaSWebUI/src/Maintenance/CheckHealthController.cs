/*
 * Runs separate health checks and reports each one as a "test" XML element on a writer that the
 * caller supplies. Each check opens the element, writes an operation attribute, tries its probe,
 * and sets failed to true or false before closing the element. On failure, WriteException appends
 * the exception chain as nested child elements. The checks share no state, so they can run in any
 * order. Each one expects the writer to be positioned where a child element may start.
 * TestIncidentCreation does more than read settings: it logs in and commits a new incident through
 * CreateObject.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using HEAT.Legacy.Authentication.Sso;
using DataLayer;
using ServiceManager.Shared;
using SaaS.WebUI.Action;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Management;
using SaaS.Shared;

namespace SaaS.WebUI.Maintenance
{
    public class CheckHealthController
    {
        /// <summary>
        /// Writes a fixed result with failed set to false; nothing is probed.
        /// </summary>
        public void TestStaticContent(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "static");
            xmlWriter.WriteAttributeString("failed", "false");
            xmlWriter.WriteEndElement();  
        }

        public void TestWebConfigFile(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "appconfig");

            try
            {
                // Only checks that the application's configuration opens; the returned object is
                // discarded, so any load or parse error lands in the catch.
                WebConfigurationManager.OpenWebConfiguration(httpContext.Request.ApplicationPath);
                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                // Attributes can only be written while the start tag is open, so failed is set
                // before WriteException adds child elements; writing it afterwards would make the
                // XmlWriter throw.
                xmlWriter.WriteAttributeString("failed", "true");
                WriteException(exception, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        public void TestLogConfigFile(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "logconfig");

            try
            {
                var config = WebConfigurationManager.OpenWebConfiguration(httpContext.Request.ApplicationPath);

                // Resolves the log4net section's configSource, a path relative to the application,
                // to a physical path with MapPath and reapplies that file to log4net, so a passing
                // check also reloads the logging configuration. A missing section makes the cast
                // yield null, and the property access then throws, which is reported as a failure.
                log4net.Config.XmlConfigurator.Configure(
                    new FileInfo(httpContext.Server.MapPath(((System.Configuration.ConfigurationSection)config.GetSection("log4net")).SectionInformation.ConfigSource)));

                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                xmlWriter.WriteAttributeString("failed", "true");
                WriteException(exception, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        public void LogProcessConfiguration(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "processconfig");
            // There is no try block here, so failed is written as false directly after the values
            // are recorded.
            xmlWriter.WriteAttributeString("IsServerGC", GCSettings.IsServerGC.ToString());
            xmlWriter.WriteAttributeString("LargeObjectHeapCompactionMode", GCSettings.LargeObjectHeapCompactionMode.ToString());
            xmlWriter.WriteAttributeString("LatencyMode", GCSettings.LatencyMode.ToString());
            xmlWriter.WriteAttributeString("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem.ToString());
            xmlWriter.WriteAttributeString("Is64BitProcess", Environment.Is64BitProcess.ToString());
            xmlWriter.WriteAttributeString("ProcessorCount", Environment.ProcessorCount.ToString());
            xmlWriter.WriteAttributeString("OSVersion", Environment.OSVersion.VersionString.ToString());
            // Environment.TickCount is milliseconds since the system started, held as a signed
            // 32-bit value, so it turns negative after about 24.9 days of uptime.
            xmlWriter.WriteAttributeString("SystemElapsedTime", Environment.TickCount.ToString());
            xmlWriter.WriteAttributeString("failed", "false");
            xmlWriter.WriteEndElement();
        }

        public void TestConfigFilePath(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "configsetup");

            try
            {
                var configuration = WebConfigurationManager.OpenWebConfiguration(httpContext.Request.ApplicationPath);

                // If the log4net lookup on the next line throws, appconfigpath has already been
                // written, so a failed element can still carry it.
                xmlWriter.WriteAttributeString("appconfigpath", configuration.FilePath);
                xmlWriter.WriteAttributeString("logconfigpath", ((System.Configuration.ConfigurationSection)configuration.GetSection("log4net")).SectionInformation.ConfigSource);

                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                xmlWriter.WriteAttributeString("failed", "true");
                WriteException(exception, xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        public void TestConfigAPI(XmlWriter xmlWriter, HttpContext httpContext)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "configapi");
            try
            {
                // Reading the build values through Global.ConfigEditor exercises the configuration
                // API; an exception from either one marks the check failed, possibly after
                // buildVersion was already written.
                xmlWriter.WriteAttributeString("buildVersion", Global.ConfigEditor.BuildVersion);
                xmlWriter.WriteAttributeString("buildDate", Global.ConfigEditor.BuildDate);
                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                xmlWriter.WriteAttributeString("failed", "true");
                WriteException(exception, xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        public void TestLogin(XmlWriter xmlWriter, HttpContext httpContext, string appId, string userName, string password)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "login");

            try
            {
                SsoLogin ssoLogin;
                var context = Context.ContextConverter.Convert(HttpContext.Current);
                // Success means only that AuthenticateUser returned without throwing; neither the
                // returned session nor the out SSO login is examined.
                ManagementInstance.AuthenticateUser(appId, userName, password, new SessionContext(context), out ssoLogin);

                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                xmlWriter.WriteAttributeString("failed", "true");

                // Echoes appId and userName for diagnosis; the password is not written into the
                // report.
                xmlWriter.WriteStartElement("arguments");
                xmlWriter.WriteAttributeString("appId", appId);
                xmlWriter.WriteAttributeString("userName", userName);
                xmlWriter.WriteEndElement();

                WriteException(exception, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        public void TestIncidentCreation(XmlWriter xmlWriter, HttpContext httpContext, string appId, string userName, string password, string roleName)
        {
            xmlWriter.WriteStartElement("test");
            xmlWriter.WriteAttributeString("operation", "createincident");

            try
            {
                var context = Context.ContextConverter.Convert(HttpContext.Current);
                SsoLogin ssoLogin;
                var sessionInfo = ManagementInstance.AuthenticateUser(appId, userName, password, new SessionContext(context), out ssoLogin);

                // Overrides the role on the authenticated session's key before the insert, so the
                // incident is created under roleName rather than whatever role AuthenticateUser
                // assigned.
                sessionInfo.KeyInfo.Role = roleName;
                // The new incident's id returned by CreateObject is discarded; only the absence of
                // an exception counts as success.
                CreateObject("Incident#", new SessionContext(sessionInfo, context));
                xmlWriter.WriteAttributeString("failed", "false");
            }
            catch (Exception exception)
            {
                xmlWriter.WriteAttributeString("failed", "true");

                xmlWriter.WriteStartElement("arguments");
                xmlWriter.WriteAttributeString("appId", appId);
                xmlWriter.WriteAttributeString("userName", userName);
                xmlWriter.WriteEndElement();

                WriteException(exception, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Inserts one object of objectType inside an ObjectTransaction and returns its new id. The
        /// insert is registered under the temporary key "(newcli1)", and every field is set against
        /// that same key. After Execute and Commit, the key is looked up in newObjectIds to get the
        /// id actually assigned. Errors gathered in SaveResponseErrors during Execute are joined
        /// one per line and thrown as an ApplicationException before Commit is reached.
        /// </summary>
        protected string CreateObject(string objectType, SessionContext sessionContext)
        {
            var value = "(newcli1)";
            var dictionary = new Dictionary<string, SaveDataItem>();
            var saveAndActionResponse = new SaveAndActionResponse();
            using (var objectTransaction = new ObjectTransaction(sessionContext))
            {
                var saveResponseErrors = new SaveResponseErrors();
                objectTransaction.AddInsert(false, objectType, value, Array.Empty<string>());
                var values = new Dictionary<string, object>()
                {
                    { "Phone", "1234567890" },
                    { "CreatedDateTime", DateTime.Now },
                    { "CreatedBy", "UNIT TEST" },
                    { "Email", "john.doe@example.com" },
                    { "Subject", "TEST UNIT TEST" },
                    { "Impact", "Low" },
                    { "ProfileLink", "5FD77826599B4F5AB78D67A275BB7C53" },
                    { "Owner", "Admin" },
                    { "ProfileFullName", "Admin profile" },
                    { "TypeOfIncident", "Request" },
                    { "Service", "Email Service" },
                    { "Source", "Phone" },
                    { "Status", "Active" },
                    { "Symptom", "Test symptom" },
                    { "Urgency", "High" },
                    { "Category", "Account Limit Exceeded" }
                };
                // Random.Next excludes its upper bound, so the number runs from 1000000 to
                // int.MaxValue - 1 and always has seven to ten digits.
                values["IncidentNumber"] = new Random().Next(1000000, int.MaxValue).ToString();

                foreach (var item in values)
                {
                    // Each field is bound to the same temporary key passed to AddInsert, which
                    // ties it to the pending insert.
                    objectTransaction.SetUpdateField(true, value, item.Key, item.Value, saveResponseErrors, null, null);
                }

                objectTransaction.Execute(saveResponseErrors, new ExecuteAction(), saveAndActionResponse);

                // Checked before Commit, so a transaction that reported errors is never committed;
                // it is only disposed when the exception leaves the using block.
                if (saveResponseErrors.HasErrors())
                {
                    var errorsMessage = new StringBuilder(); 
                    saveResponseErrors.errorMessages.ForEach(str =>
                    {
                        errorsMessage.AppendLine(str);
                    });
                    throw new ApplicationException(errorsMessage.ToString());
                }

                objectTransaction.Commit();
                // dictionary is still empty here; BuildResponse fills saveAndActionResponse, whose
                // newObjectIds maps the temporary key to the real id.
                SaveBatch.BuildResponse(objectTransaction, dictionary, saveAndActionResponse, null);
                value = saveAndActionResponse.newObjectIds[value];
            }

            return value;
        }

        /// <summary>
        /// Writes type, message and the full ToString text in CDATA, then recurses into
        /// InnerException before closing the element, so each inner exception nests inside its
        /// outer one. ToString already includes inner exceptions, so their text also appears in the
        /// outer fullMessage.
        /// </summary>
        private static void WriteException(Exception ex, XmlWriter writer)
        {
            writer.WriteStartElement("exception");
            writer.WriteAttributeString("type", ex.GetType().FullName);
            writer.WriteAttributeString("message", ex.Message);
            writer.WriteStartElement("fullMessage");
            writer.WriteCData(ex.ToString());
            writer.WriteEndElement();

            if (ex.InnerException != null)
                WriteException(ex.InnerException, writer);

            writer.WriteEndElement();
        }
    }
}
