using DataLayer.BAL;
using DataLayer.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using ServiceManager.Logging;
using System;
using System.IO;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using ServiceManager.Extensions;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Serves the AIX client installer package for download.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class AIXClientInstallerHandler : InstallerHandlerBase
    {
        private const string PACKAGEDIRECTORY = "AIXClientInstaller";
        private const string PACKAGEFILENAME = "saasclient_aix";
        /// <summary>
        /// In case of concurrent requests lock object to avoid installation package corruption.
        /// </summary>
        private static readonly object _packageLock = new object();

        /// <summary>
        /// Handles download request for AIX client installer. This is generic HTTP Handler called by web framework when we direct a URL to this Handler.
        /// The handler creates the package as a zip file and uses the web server to stream the file to the client. 
        /// </summary>
        /// <param name="context">HttpContext: Encapsulates all HTTP-specific information about an individual HTTP request</param>
        public override void ProcessRequest(HttpContext context)
        {
            var currentContext = ContextConverter.Convert(context);
            var sessionContext = new SessionContext(currentContext);
            var logger = new LogAccess();
            try
            {
                var clientRequestBaseAddress = GetClientRequestBaseAddress(sessionContext);
                var clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);
                var localInstallerPath = GetInstallerPath(PACKAGEDIRECTORY);

                var agentVersion = GetLatestClientAgentVersion(sessionContext, "AIX");
                var installationPackagePath = GetInstallationPackage(clientAuthenticationKey, clientRequestBaseAddress, localInstallerPath, agentVersion, context);

                if (!string.IsNullOrEmpty(_error))
                {
                    var message = "AIX installer client installer download failed: " + _error + ".";
                    logger.LogError("AIXClientInstallerHandlerProcessRequest",
                        SubSystemId,
                        LoggingContext.FromSessionContext(sessionContext),
                        message);

                    context.Response.ContentType = "text/html";
                    context.Response.Write(string.Format("{0}<br/>Error code: {1}", message, ErrorCode.ClientInstallerNotificationZipFileReadFailure));

                    return;
                }

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");

                // Create a valid file name for the ID for windows, substituting '_' for invalid chars.
                var applicationId = sessionContext.ApplicationID();
                var invalids = new string(Path.GetInvalidFileNameChars());
                var replaceinvalids = new Regex("[" + Regex.Escape(invalids) + "]");
                applicationId = replaceinvalids.Replace(applicationId, @"_"); 
                context.Response.Headers.Add("Content-Disposition", "attachment; filename=\"saasclient_aix_" + agentVersion + "(" + applicationId + ").zip\"");

                context.Response.WriteFile(installationPackagePath);
            }
            catch (Exception ex)
            {
                logger.LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);

                context.Response.ContentType = "text/html";
                context.Response.Write("AIX client installer download failed: " + ex.GetNestedMessages() + "<br/>Error code: " + ex.GetErrorCode());
            }
        }

        /// <summary>creates the Installation package for the OS
        /// Returns the path that exists in the server of that created packge
        /// <param name="clientAuthenticationKey">The client authentication key.</param>
        /// <param name="clientRequestUrl">The client request URL.</param>
        /// <param name="localInstallerPath">The local installer path.</param>
        /// <param name="agentVersion"></param>
        /// <param name="context"></param>
        private string GetInstallationPackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath, string agentVersion, HttpContext context)
        {
            try
            {
                var serverBinPath = context.Server.MapPath(localInstallerPath);
                var installationDirectoryPath = Path.Combine(serverBinPath, clientAuthenticationKey);
                var installationPackageFile = new FileInfo(Path.Combine(installationDirectoryPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));
                
                if (installationPackageFile.Exists) return installationPackageFile.FullName;
                lock (_packageLock)
                {
                    //Check if one of the other thread has not already created the package.
                    installationPackageFile.Refresh();
                    if (!installationPackageFile.Exists)
                    {
                        var originalInstallationPackageFile = new FileInfo(Path.Combine(serverBinPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));

                        // Create the original installation package, if it does not exist for this version.
                        // Returns the original package unchanged if it exists.
                        if (!originalInstallationPackageFile.Exists)
                        {
                            CreateInstallerFile(originalInstallationPackageFile.FullName, agentVersion, "AIX", InstallerEdition.ClientInstaller);
                        }

                        var dirInstallationPackage = new DirectoryInfo(installationDirectoryPath);
                        if (!dirInstallationPackage.Exists) dirInstallationPackage.Create();

                        var iniFileInfo = new FileInfo(Path.Combine(installationDirectoryPath, "saas.ini"));
                        if (!iniFileInfo.Exists)
                        {
                            CreateSaasIniFile(iniFileInfo, clientRequestUrl, clientAuthenticationKey);
                        }

                        // Copy the original package to a new zip file.
                        var tempPackageFile = originalInstallationPackageFile.CopyTo(installationPackageFile.FullName + ".tmp", true);
                        tempPackageFile.IsReadOnly = false;

                        using (var zipFile = new ZipFile(tempPackageFile.FullName))
                        {
                            // Delete the saas.ini file if it exists. It contains global information.
                            var existingEntry = zipFile.GetEntry(iniFileInfo.Name);
                            if (existingEntry != null)
                            {
                                zipFile.BeginUpdate();
                                zipFile.Delete(existingEntry);
                                zipFile.CommitUpdate();
                            }

                            // Add the saas.ini file to the zip package.
                            zipFile.BeginUpdate();
                            zipFile.Add(iniFileInfo.FullName, iniFileInfo.Name);
                            zipFile.CommitUpdate();
                        }

                        // Publish the completed package under its final name
                        File.Move(tempPackageFile.FullName, installationPackageFile.FullName);
                        installationPackageFile.Refresh();
                    }
                }

                return installationPackageFile.FullName;
            }
            catch (Exception ex)
            {
                throw new AIXInstallationPackageException(S._E("An error occurred while attempting to create AIX installer package."), ex);
            }
        }

        /// <summary>
        /// Creates a helper file which will be read by the client. It provides the credentials to be used on the client.
        /// </summary>
        /// <param name="iniFi">The INI fi.</param>
        /// <param name="serverUrl">The server URL.</param>
        /// <param name="clientaccesskey">The clientaccesskey.</param>
        private void CreateSaasIniFile(FileInfo iniFi, string serverUrl, string clientaccesskey)
        {
            using (var sw = new StreamWriter(iniFi.FullName))
            {
                sw.WriteLine("[SaaS]");
                sw.WriteLine("get_sleep_period_seconds=1800");
                sw.WriteLine("post_sleep_period_seconds=60");
                sw.WriteLine("server_url=" + serverUrl);
                sw.WriteLine("access_key=" + clientaccesskey.Encrypt());
                sw.Flush();
            }
        }
    }

    #region AIXInstallationPackageException
    [Serializable]
    class AIXInstallationPackageException : SaaS.Exceptions.ExceptionBase
    {
        public AIXInstallationPackageException()
            : base()
        {
        }

        public AIXInstallationPackageException(ExceptionMessage message)
            : base(message)
        {
        }

        public AIXInstallationPackageException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public AIXInstallationPackageException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
    #endregion
}
