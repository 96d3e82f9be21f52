/*
 * Rewrites settings in an application's XML web config file, then can set the app server IIS
 * application pool to run as a given account and can trigger an IIS restart. The
 * ConfigureAppserver overloads all lead into the one taking useBuiltInAccount. That one loads the
 * file, edits matching appSettings entries, clears any read-only flag and saves, then applies the
 * pool identity and the restart, in that order. ConfigureAppServerForIntegrationService follows
 * the same load, edit, save and restart path for a client endpoint address. The restart does not
 * wait: a one-line batch file is written to the process's current directory and launched hidden.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Xml;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Platform.Consts;

namespace Platform.Business
{
    public class SCWServiceAPI
    {
        /// <summary>
        /// Matched exactly, and case-sensitively, against the key attribute of add elements under
        /// appSettings.
        /// </summary>
        private const string KEY_REPORTSERVERDIR = "ReportServerDir";
        private const string KEY_USEWINDOWSAUTHFORSSRS = "UseWindowsAuthForSSRS";
        /// <summary>
        /// Compared with the name attribute of client endpoint elements, not with an appSettings
        /// key.
        /// </summary>
        private const string KEY_INTEGRATIONSERVICEENDPOINT = "IntegrationServiceEndpoint";
        private const string KEY_USESSLFORREPORTS = "UseSSLForReports";
        private const string KEY_REPORTSERVERPORT = "ReportServerPort";

        /// <summary>
        /// An empty or null password means the pool keeps its current identity, so
        /// useBuiltInAccount becomes true and no pool change is made. reportServerPort is passed as
        /// null, which leaves the port entry untouched.
        /// </summary>
        public static void ConfigureAppserver(string webConfigFile, bool useWindowsAuthForSSRS,
                                              string reportServerDir, bool useSSLForReports,
                                              string serviceAccountName, string servicePassword, bool restartIIS)
        {
            bool useBuiltInAccount = false;
            if (string.IsNullOrEmpty(servicePassword))
            {
                useBuiltInAccount = true;
            }
            ConfigureAppserver(webConfigFile, useWindowsAuthForSSRS,
                        reportServerDir, useSSLForReports,
                        serviceAccountName, servicePassword, restartIIS, useBuiltInAccount, null);
        }
        /// <summary>
        /// Uses the same password rule as the overload above, but forwards reportServerPort so the
        /// port entry can be rewritten.
        /// </summary>
        public static void ConfigureAppserver(string webConfigFile, bool useWindowsAuthForSSRS,
                                              string reportServerDir, bool useSSLForReports,
                                              string serviceAccountName, string servicePassword, bool restartIIS, string reportServerPort)
        {
            bool useBuiltInAccount = false;
            if (string.IsNullOrEmpty(servicePassword))
            {
                useBuiltInAccount = true;
            }
            ConfigureAppserver(webConfigFile, useWindowsAuthForSSRS,
                        reportServerDir, useSSLForReports,
                        serviceAccountName, servicePassword, restartIIS, useBuiltInAccount, reportServerPort);
        }
        /// <summary>
        /// Only the first appSettings element is examined, and only those add children that carry
        /// both a key and a value attribute. Entries whose keys are not listed keep their values.
        /// The file is saved even when no key matched. A missing file throws before any pool or IIS
        /// change happens.
        /// </summary>
        public static void ConfigureAppserver(string webConfigFile, bool useWindowsAuthForSSRS,
                                              string reportServerDir, bool useSSLForReports,
                                              string serviceAccountName, string servicePassword, bool restartIIS, bool useBuiltInAccount, string reportServerPort = null)
        {
            if (File.Exists(webConfigFile) == true)
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(webConfigFile);

                XmlNodeList configNodes = configDoc.GetElementsByTagName(CommonConst.NODE_APPSETTINGS);

                if ((configNodes != null) && (configNodes.Count > 0) && configNodes[0].HasChildNodes == true)
                {
                    foreach (XmlNode child in configNodes[0].ChildNodes)
                    {
                        if ((child.Name.Equals(CommonConst.NODE_ADD)) && (child.Attributes != null))
                        {
                            XmlAttribute keyAttrib = child.Attributes[CommonConst.ATTRIBUTES_KEY];
                            XmlAttribute valueAttrib = child.Attributes[CommonConst.ATTRIBUTES_VALUE];

                            if ((keyAttrib != null) && (valueAttrib != null))
                            {
                                if (keyAttrib.Value == KEY_REPORTSERVERDIR)
                                {
                                    valueAttrib.Value = reportServerDir;
                                }
                                if (keyAttrib.Value == KEY_USEWINDOWSAUTHFORSSRS)
                                {
                                    // bool.ToString gives "True" or "False", which is lowered here
                                    // to "true" or "false".
                                    valueAttrib.Value = useWindowsAuthForSSRS.ToString().ToLower();
                                }
                                if (keyAttrib.Value == KEY_USESSLFORREPORTS)
                                {
                                    valueAttrib.Value = useSSLForReports.ToString().ToLower();
                                }
                                // A null port leaves the existing value in place; an empty string
                                // is still written.
                                if (keyAttrib.Value == KEY_REPORTSERVERPORT && reportServerPort != null)
                                {
                                    valueAttrib.Value = reportServerPort;
                                }
                            }
                        }
                    }
                }
                FileInfo webConfig = new FileInfo(webConfigFile);
                // Saving over a read-only file would fail, so the attribute is cleared first; it
                // is not restored afterwards.
                if (webConfig.IsReadOnly == true)
                {
                    webConfig.IsReadOnly = false;
                }
                configDoc.Save(webConfigFile);
            }
            else
            {
                throw new Exception("" + webConfigFile + " can't be found.");
            }
            // Runs only after the config is saved, so a failure here leaves the new config file in
            // place.
            if (useBuiltInAccount == false)
            {
                SetApplicationPoolIndentity(CommonConst.HEAT_APPSERVER_APPPOOL_NAME,
                    serviceAccountName, servicePassword);
            }
            if (restartIIS == true)
            {
                RestartIIS();
            }
        }

        public static void ConfigureAppServerForIntegrationService(string webConfigFile,
                                 string HostName, bool restartIIS)
        {
            string integrationServiceEndpointURL = string.Format("http://{0}/IntegrationService.svc", HostName);
            if (File.Exists(webConfigFile) == true)
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(webConfigFile);

                // Only the first client element is searched. Every endpoint child in it whose name
                // matches gets the new address.
                XmlNodeList configNodes = configDoc.GetElementsByTagName(CommonConst.NODE_CLIENT);

                if ((configNodes != null) && (configNodes.Count > 0) && configNodes[0].HasChildNodes == true)
                {
                    foreach (XmlNode child in configNodes[0].ChildNodes)
                    {
                        if ((child.Name.Equals(CommonConst.NODE_ENDPOINT)) && (child.Attributes != null))
                        {
                            XmlAttribute nameAttrib = child.Attributes[CommonConst.ATTRIBUTES_NAME];
                            XmlAttribute AddressAttrib = child.Attributes[CommonConst.ATTRIBUTES_ADDRESS];

                            if ((nameAttrib != null)
                                && (AddressAttrib != null)
                                && nameAttrib.Value == KEY_INTEGRATIONSERVICEENDPOINT)
                            {
                                AddressAttrib.Value = integrationServiceEndpointURL;
                            }
                        }
                    }
                }
                FileInfo webConfig = new FileInfo(webConfigFile);
                if (webConfig.IsReadOnly == true)
                {
                    webConfig.IsReadOnly = false;
                }
                configDoc.Save(webConfigFile);
            }
            else
            {
                throw new Exception("" + webConfigFile + " can't be found.");
            }

            if (restartIIS == true)
            {
                RestartIIS();
            }
        }

        /// <summary>
        /// A pool name not found in IIS configuration is skipped silently. Otherwise the identity
        /// switches to a specific user, and CommitChanges writes the change to IIS configuration,
        /// which needs administrative rights.
        /// </summary>
        private static void SetApplicationPoolIndentity(string poolName, string userName, string passwprd)
         {
            using (ServerManager manager = new ServerManager())
            {
                ApplicationPool pool = manager.ApplicationPools[poolName];
                if (pool != null)
                {
                    pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                    pool.ProcessModel.UserName = userName;
                    pool.ProcessModel.Password = passwprd;
                    manager.CommitChanges();
                }
            }
        }

        private static void RestartIIS()
        {
            // The path depends on Environment.CurrentDirectory, so the batch file lands wherever
            // the process was started from. Any older copy is deleted first, so the new file holds
            // only the single iisreset line.
            string restartIISFile = Path.Combine(System.Environment.CurrentDirectory, "resetIIS.bat");
            if (File.Exists(restartIISFile))
            {
                File.Delete(restartIISFile);
            }

            CreateIISRestartBatFile(restartIISFile);
            // Returns as soon as the batch process starts; the restart itself finishes later.
            RunProgrameWithoutWait(restartIISFile);
        }

        private static void RunProgrameWithoutWait(string exePath)
        {
            Process procExe = new Process();
            FileInfo procDir = new FileInfo(exePath);
            procExe.StartInfo.WorkingDirectory = procDir.Directory.FullName;
            // Shell execution is off so that CreateNoWindow takes effect; the working directory is
            // the batch file's folder.
            procExe.StartInfo.UseShellExecute = false;
            procExe.StartInfo.FileName = exePath;
            procExe.StartInfo.CreateNoWindow = true;
            procExe.Start();
            // Close only releases this Process object's handle; the started process keeps running.
            procExe.Close();
        }

        /// <summary>
        /// Creates bat file for IIS restart.
        /// </summary>
        private static bool CreateIISRestartBatFile(string filePath)
        {
            // Always returns true; an I/O failure surfaces as an exception instead.
            using (FileStream fs = File.Open(filePath, FileMode.OpenOrCreate))
            {
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine("iisreset");
                sw.Flush();
                sw.Close();
                fs.Close();
                return true;
            }
        }

        public static bool IsAdministrator()
        {
            // Checks the current Windows identity for the built-in Administrators role. Under UAC,
            // a process without elevation gets false.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
