/*
 * Serves a Solaris client installer zip as a file download. ProcessRequest gathers the client
 * request base address, the authentication key, the installer directory and the latest Solaris
 * agent version, then asks GetInstallationPackage for a zip path. The first request for a given
 * key and version builds that zip. It makes sure a shared per-version base zip exists, copies it
 * to a temporary file, replaces the saas.ini written by CreateSaasIniFile inside it, and moves the
 * result into the key's own folder. A static lock serializes this building step. Failures come
 * back to the browser as an HTML message with an error code, and package-building errors are
 * wrapped in SolarisInstallationPackageException.
 */
using ICSharpCode.SharpZipLib.Zip;
using SaaS.Exceptions;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;

using DataLayer.Extensions;

using ExceptionMessage = SaaS.Shared.ExceptionMessage;

namespace SaaS.WebUI.AdminUI.handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class SolarisClientInstallerHandler : InstallerHandlerBase
    {
        /// <summary>
        /// Static, so a single lock covers every handler instance in the process and concurrent
        /// first requests cannot build the same package at once.
        /// </summary>
        private static readonly object _packageLock = new object();

        /// <summary>
        /// This is the root directory that will be searched for installer files.
        /// </summary>
        private const string PACKAGEDIRECTORY = "SolarisClientInstaller";

        /// <summary>
        /// This is the file name that will be used when creating the installer file.
        /// </summary>
        private const string PACKAGEFILENAME = "saasclient_solaris";

        /// <summary>
        /// Response from server on a request.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            var sessionContext = new SessionContext(context.Convert());
            var logAccess = new LogAccess();
            try
            {
                var clientRequestUrl = GetClientRequestBaseAddress(sessionContext);
                var clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);
                var localInstallerPath = GetInstallerPath(PACKAGEDIRECTORY);

                var agentVersion = GetLatestClientAgentVersion(sessionContext, "Solaris");
                var package = GetInstallationPackage(clientAuthenticationKey, clientRequestUrl, localInstallerPath, agentVersion, context);

                // _error is inherited and is checked after the package call; when it is set, an
                // HTML error message is written instead of the file.
                if (!string.IsNullOrEmpty(_error))
                {
                    var message = "Solaris installer client installer download failed: " + _error + ".";
                    logAccess.LogError(
                        "SolarisClientInstallerHandlerProcessRequest",
                        SubSystemId,
                        LoggingContext.FromSessionContext(sessionContext),
                        message,
                        null
                    );
                    context.Response.ContentType = "text/html";
                    context.Response.Write($"{message}<br/>Error code: {LogConstants.SE_SOLARIS_INSTALLER_PACKAGE_DOWNLOAD_FAILURE}");
                    return;
                }

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");
                var fileName = sessionContext.ApplicationID();

                // need to sanitize file name to ensure there isn't invalid char remain for file name.
                string invalidFileNameChars = new string(Path.GetInvalidFileNameChars());
                // Escaping the invalid characters and wrapping them in brackets forms one
                // character class, so each invalid character is replaced individually, for example
                // "a/b" becomes "a_b".
                Regex invalidFileNameCharsRegEx = new Regex(string.Format("[{0}]", Regex.Escape(invalidFileNameChars)));
                fileName = invalidFileNameCharsRegEx.Replace(fileName, "_");

                // With version 5.1 and application ID acme, the download is named
                // saasclient_solaris_5.1(acme).zip, even though the stored file name contains no
                // application ID.
                context.Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + PACKAGEFILENAME + "_" + agentVersion + "(" + fileName + ").zip\"");
                context.Response.WriteFile(package);
            }
            catch (Exception e)
            {
                // Catches everything, including the wrapped package exception, logs it as fatal
                // and reports the nested messages with an error code.
                logAccess.LogFatal(
                    SubSystemId,
                    LoggingContext.FromSessionContext(sessionContext),
                    e,
                    ""
                );
                context.Response.ContentType = "text/html";
                context.Response.Write($"Solaris client installer download failed: {e.GetNestedMessages()}<br/>Error code: {e.GetErrorCode()}");
            }
        }

        /// <summary>
        /// Get the installation package from the store or creates the file if necessary.
        /// </summary>
        private string GetInstallationPackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath, string agentVersion, HttpContext context)
        {
            try
            {
                // Layout: the shared base is rootPath/saasclient_solaris_<version>.zip and each
                // key gets rootPath/<key>/saasclient_solaris_<version>.zip.
                var rootPath = context.Server.MapPath(localInstallerPath);
                var fileLoc = Path.Combine(rootPath, clientAuthenticationKey);
                var file = new FileInfo(Path.Combine(fileLoc, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));
                // Double-checked creation: the unlocked check keeps the common case lock-free, and
                // the Refresh inside the lock is needed because FileInfo caches Exists from an
                // earlier read.
                if (!file.Exists)
                {
                    lock (_packageLock)
                    {
                        file.Refresh();
                        if (!file.Exists)
                        {
                            var solarisFile = new FileInfo(Path.Combine(rootPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));
                            if (!solarisFile.Exists)
                            {
                                // The shared base zip is built only once per version and reused
                                // for every key.
                                CreateInstallerFile(solarisFile.FullName, agentVersion, "Solaris", InstallerEdition.ClientInstaller);
                            }
                            var baseDir = new DirectoryInfo(fileLoc);
                            if (!baseDir.Exists)
                            {
                                baseDir.Create();
                            }
                            // An existing saas.ini in the key folder is reused as it is, and only
                            // a missing one is written.
                            var saasFile = new FileInfo(Path.Combine(fileLoc, "saas.ini"));
                            if (!saasFile.Exists)
                            {
                                CreateSaasIniFile(saasFile, clientRequestUrl, clientAuthenticationKey);
                            }

                            // Building in a .tmp file means the final name, which the unlocked
                            // check looks for, only appears once the zip is complete; the copy's
                            // read-only flag is cleared so the zip can be updated.
                            var tempFile = solarisFile.CopyTo(file.FullName + ".tmp", true);
                            tempFile.IsReadOnly = false;
                            using (var installer = new ZipFile(tempFile.FullName))
                            {
                                // Removing any saas.ini already in the zip, in its own commit,
                                // lets the add below install this key's version in its place.
                                var entry = installer.GetEntry(saasFile.Name);
                                if (entry != null)
                                {
                                    installer.BeginUpdate();
                                    installer.Delete(entry);
                                    installer.CommitUpdate();
                                }
                                installer.BeginUpdate();
                                installer.Add(saasFile.FullName, saasFile.Name);
                                installer.CommitUpdate();
                            }
                            // Moving the finished temp file publishes the package under its final
                            // name; Refresh updates the cached state before the path is returned.
                            File.Move(tempFile.FullName, file.FullName);
                            file.Refresh();
                        }
                    }
                }
                // Returns the path whether the package was just built or already existed.
                return file.FullName;
            }
            catch (Exception ex)
            {
                // Any file or zip failure is rethrown as a package exception, keeping the original
                // as the inner exception.
                throw new SolarisInstallationPackageException(S._E("An error occurred while attempting to create Solaris installer package."), ex);
            }
        }

        /// <summary>
        /// Create configuration file for solaris client to communicate with server.
        /// </summary>
        private void CreateSaasIniFile(FileInfo iniFi, string server_url, string clientaccesskey)
        {
            // StreamWriter creates the file or overwrites an existing one.
            using (var writer = new StreamWriter(iniFi.FullName))
            {
                writer.WriteLine("[SaaS]");
                // Polling intervals in seconds: 1800 is 30 minutes for get, 60 is one minute for
                // post.
                writer.WriteLine("get_sleep_period_seconds=1800");
                writer.WriteLine("post_sleep_period_seconds=60");
                writer.WriteLine("server_url=" + server_url);
                // The server URL is written as given, while the access key is written as the
                // result of Encrypt.
                writer.WriteLine("access_key=" + clientaccesskey.Encrypt());
                writer.Flush();
            }
        }
    }

    /// <summary>
    /// Marked Serializable and paired with the (SerializationInfo, StreamingContext) constructor,
    /// following the standard pattern for serializable exceptions.
    /// </summary>
    [Serializable]
    internal class SolarisInstallationPackageException : ExceptionBase
    {
        public SolarisInstallationPackageException()
        {
        }

        public SolarisInstallationPackageException(ExceptionMessage message) : base(message)
        {
        }

        public SolarisInstallationPackageException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public SolarisInstallationPackageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
