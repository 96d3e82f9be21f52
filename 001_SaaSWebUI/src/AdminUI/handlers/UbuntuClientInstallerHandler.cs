using System;
using System.Web;
using System.Web.Services;

using DataLayer.Extensions;

using ICSharpCode.SharpZipLib.Zip;

using ServiceManager.Logging;

using SaaS.Exceptions;
using SaaS.Shared.Extensions;
using System.IO;
using System.Text.RegularExpressions;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Serves the Ubuntu client agent installer package.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class UbuntuClientInstallerHandler : InstallerHandlerBase
    {
        /// <summary>
        /// the lock object.
        /// </summary>
        private static readonly object _packageLock = new object();

        /// <summary>
        /// the directory name for the installation package.
        /// </summary>
        const string PACKAGEDIRECTORY = "UbuntuClientInstaller";

        /// <summary>
        /// The installation package file name.
        /// </summary>
        const string PACKAGEFILENAME = "saasclient_ubuntu";

        /// <summary>
        /// The overridden process request method.
        /// </summary>
        /// <param name="context">An instance of a HttpContext object.</param>
        public override void ProcessRequest(HttpContext context)
        {
            // instantiate the session context.
            SessionContext sessionContext = new SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current));

            var log = new LogAccess();

            try
            {
                var clientRequestBaseAddress = this.GetClientRequestBaseAddress(sessionContext);
                var clientAuthenticationKey = this.GetClientAuthenticationKey(sessionContext);
                var localInstallerPath = this.GetInstallerPath(PACKAGEDIRECTORY);
                var agentVersion = this.GetLatestClientAgentVersion(sessionContext, "Ubuntu");
                var fileToDownload = this.GetInstallationPackage(clientAuthenticationKey, clientRequestBaseAddress, localInstallerPath, agentVersion, context);

                if (!string.IsNullOrEmpty(_error))
                {
                    var error_message = "Ubuntu installer client installer download failed: " + _error + ".";
                    log.LogError("UbuntuClientInstallerHandlerProcessRequest", this.SubSystemId, LoggingContext.FromSessionContext(sessionContext), error_message);
                    context.Response.ContentType = "text/html";
                    context.Response.Write(string.Format("{0}<br/>Error code: {1}", error_message, ErrorCode.UbuntuInstallerPackageCreationFailed));
                    return;
                }

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");

                string SAAS_ID = sessionContext.ApplicationID();
                string invalid = new string(Path.GetInvalidFileNameChars());
                Regex removeInvalidChars = new Regex("[" + Regex.Escape(invalid) + "]");
                SAAS_ID = removeInvalidChars.Replace(SAAS_ID, "_");

                context.Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + PACKAGEFILENAME + "_" + agentVersion + "(" + SAAS_ID + ").zip\"");

                context.Response.WriteFile(fileToDownload);
            }
            catch (Exception ex)
            {
                log.LogFatal(this.SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write("Ubuntu client installer download failed: " + ex.GetNestedMessages() + "<br/>" + "Error code: " + ex.GetErrorCode());
            }
        }

        /// <summary>
        /// Generates a unique installation package for the Ubuntu agent installation at the clients first agent installation.
        /// </summary>
        /// <param name="clientAuthenticationKey">The current client authentication key.</param>
        /// <param name="clientRequestUrl">Client request url.</param>
        /// <param name="localInstallerPath">The local installer path.</param>
        /// <param name="agentVersion">The agent version.</param>
        /// <param name="context">The http context.</param>
        /// <returns>The path to the zip installation package.</returns>
        private string GetInstallationPackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath,
            string agentVersion, HttpContext context)
        {
            try
            {
                var rootPath = context.Server.MapPath(localInstallerPath);
                var subPath = Path.Combine(rootPath, clientAuthenticationKey);
                var installerFi = new FileInfo(Path.Combine(subPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));

                if (installerFi.Exists)
                {
                    return installerFi.FullName;
                }

                lock (_packageLock)
                {
                    installerFi.Refresh();
                    if (!installerFi.Exists)
                    {
                        // we do not have a client desitination installer package, so we copy a default installer.
                        var defaultAgentFi = new FileInfo(Path.Combine(rootPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));

                        // create a default installer zip file.
                        if (!defaultAgentFi.Exists)
                        {
                            this.CreateInstallerFile(defaultAgentFi.FullName, agentVersion, "Ubuntu",  InstallerHandlerBase.InstallerEdition.ClientInstaller);
                        }

                        // create the client specific directory if required.
                        var clientDestinationDir = new DirectoryInfo(subPath);

                        if (!clientDestinationDir.Exists)
                        {
                            clientDestinationDir.Create();
                        }

                        // create a client specific configuration file.
                        var iniFi = new FileInfo(Path.Combine(subPath, "saas.ini"));

                        if (!iniFi.Exists)
                        {
                            this.CreateSaasIniFile(iniFi, clientRequestUrl, clientAuthenticationKey);
                        }

                        // copy the destination installer to the client key root directory.
                        var tempInstallerFi = defaultAgentFi.CopyTo(installerFi.FullName + ".tmp", true);
                        tempInstallerFi.IsReadOnly = false;

                        using (var zipFile = new ZipFile(tempInstallerFi.FullName))
                        {
                            // remove any existing saas.ini files.
                            ZipEntry entry = zipFile.GetEntry(iniFi.Name);

                            if (entry != null)
                            {
                                zipFile.BeginUpdate();
                                zipFile.Delete(entry);
                                zipFile.CommitUpdate();
                            }

                            zipFile.BeginUpdate();
                            zipFile.Add(iniFi.FullName, iniFi.Name);
                            zipFile.CommitUpdate();
                        }

                        // publish the completed package under its final name.
                        File.Move(tempInstallerFi.FullName, installerFi.FullName);
                        installerFi.Refresh();
                    }
                }

                return installerFi.FullName;
            }
            catch (Exception ex)
            {
                throw new UbuntuInstallationPackageException(
                      S._E("An error occurred while attempting to create Ubuntu installer package."), ex);
            }
        }

        /// <summary>
        /// Creates a client specific saas.ini file.
        /// </summary>
        /// <param name="iniFi">Ini file info.</param>
        /// <param name="server_url">Server url.</param>
        /// <param name="clientaccesskey">Client access key.</param>
        private void CreateSaasIniFile(FileInfo iniFi, string server_url, string clientaccesskey)
        {
            using (var sw = new StreamWriter(iniFi.FullName))
            {
                sw.WriteLine("[SaaS]");
                sw.WriteLine("get_sleep_period_seconds=1800");
                sw.WriteLine("post_sleep_period_seconds=60");
                sw.WriteLine("server_url=" + server_url);
                sw.WriteLine("access_key=" + clientaccesskey.Encrypt());
                sw.Flush();
            }
        }
    }

    [global::System.Serializable]
    class UbuntuInstallationPackageException : ExceptionBase
    {
        public UbuntuInstallationPackageException() { }
        public UbuntuInstallationPackageException(SaaS.Shared.ExceptionMessage message) : base(message) { }
        public UbuntuInstallationPackageException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public UbuntuInstallationPackageException(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
