/*
 * Serves a RedHat client installer zip built for the requesting tenant. It gets the server URL,
 * authentication key, installer folder and latest agent version from base class helpers, then
 * builds or reuses a zip for that key and version that contains a saas.ini, and streams it as a
 * download. Builds run under one static lock with a second check inside it. A base zip is created
 * once per version, copied to a .tmp file, given the ini, and only then moved to its final name.
 * Base class errors and exceptions are both reported to the browser as HTML text.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using DataLayer;
using DataLayer.Extensions;
using CacheNotifications.Contract;
using CentralConfig.Contract;
using CentralConfig.Management;
using SaaS.WebUI.Context;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.WebUI.Services;
using SaaS.WebUI.Management;
using ICSharpCode.SharpZipLib.Zip;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using SaaS.Shared.Extensions;
using HEAT.Native.Configuration;


namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Summary description for RedHatClientInstallerHandler
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class RedHatClientInstallerHandler : InstallerHandlerBase
    {
        private const string PACKAGEDIRECTORY = @"RedHatClientInstaller";
        private const string PACKAGEFILENAME = @"saasclient_redhat";
        /// <summary>
        /// Static, so it is shared by every handler instance in the process and lets only one
        /// package build run at a time.
        /// </summary>
        private static readonly object _packageLock = new object();

        public override void ProcessRequest(HttpContext context)
        {
            SessionContext sessionContext = new SessionContext(ContextConverter.Convert(context));
            LogAccess logAccess = new LogAccess();

            try
            {
                string clientRequestUrl = this.GetClientRequestBaseAddress(sessionContext);
                
                string clientAuthenticationKey = this.GetClientAuthenticationKey(sessionContext);

                string localInstallerPath = this.GetInstallerPath(PACKAGEDIRECTORY);

                var latestAgentVersion = this.GetLatestClientAgentVersion(sessionContext, "RedHat");

                var fileName = this.GetInstallationPackage(clientAuthenticationKey, clientRequestUrl, localInstallerPath, latestAgentVersion, context);

                // A non-empty _error inherited from the base class counts as a failure even though
                // no exception was thrown.
                if (!string.IsNullOrEmpty(_error))
                {
                    string failureMessage = string.Format("RedHat installer client installer download failed: {0}.", _error);
                    logAccess.LogError("RedHatClientInstallerHandlerProcessRequest", SubSystemId, LoggingContext.FromSessionContext(sessionContext), failureMessage);
                    context.Response.ContentType = "text/html";
                    context.Response.Write(string.Format("{0}<br/>Error code: {1}", failureMessage, ErrorCode.RedHatInstallerFailed));
                    return;
                }

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");
                string serviceName = sessionContext.ApplicationID();
                string invalidChars = new string(Path.GetInvalidFileNameChars());
                var invalidCharPatternString = "[" + Regex.Escape(invalidChars) + @"]";
                var invalidCharRegEx = new Regex(invalidCharPatternString);
                // Each character that is invalid in a file name becomes an underscore, e.g.
                // "acme:prod" becomes "acme_prod" on Windows.
                serviceName = invalidCharRegEx.Replace(serviceName, "_");
                // For version 2.1 and service acme the download is named
                // saasclient_redhat_2.1(acme).zip.
                context.Response.Headers.Add("Content-Disposition", "attachment; filename=\"saasclient_redhat_" + latestAgentVersion + "(" + serviceName + ").zip\"");
                context.Response.WriteFile(fileName);
            }
            catch (Exception ex)
            {
                logAccess.LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write(string.Format("RedHat client installer download failed: {0}<br/>Error code: {1}", ex.GetNestedMessages(), ex.GetErrorCode()));
            }
        }

        /// <summary>
        /// Returns the path of saasclient_redhat_&lt;version&gt;.zip inside a subfolder named by
        /// the authentication key, and creates it on first request. Any failure is wrapped in
        /// RedHatInstallationPackageException with the original exception as the inner one.
        /// </summary>
        private string GetInstallationPackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath, string agentVersion, HttpContext context)
        {
			try
			{
				string localPath = context.Server.MapPath(localInstallerPath);
				string delopyClientDir = Path.Combine(localPath, clientAuthenticationKey);
				var installDirectory = new FileInfo(Path.Combine(delopyClientDir, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));
				// Fast path without the lock once the zip exists for this key and version.
				if (installDirectory.Exists)
					return installDirectory.FullName;
				lock (_packageLock)
				{
					// Refresh re-reads the file state, because another request may have finished
					// the build while this one waited for the lock.
					installDirectory.Refresh();
					if (!installDirectory.Exists)
					{
						var packageInstallDirectory = new FileInfo(Path.Combine(localPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));
						// The base zip sits in the shared installer folder and is reused by every
						// key for the same version.
						if (!packageInstallDirectory.Exists)
							this.CreateInstallerFile(packageInstallDirectory.FullName, agentVersion, "RedHat", InstallerEdition.ClientInstaller);
						var deployDir = new DirectoryInfo(delopyClientDir);
						if (!deployDir.Exists)
							deployDir.Create();
						var iniFi = new FileInfo(Path.Combine(delopyClientDir, "saas.ini"));
						// An existing saas.ini in the key's folder is kept as it is and not
						// rewritten.
						if (!iniFi.Exists)
							this.CreateSaasIniFile(iniFi, clientRequestUrl, clientAuthenticationKey);
						
						// Overwrite is true so a .tmp file left by an earlier failed build is
						// replaced, and read-only is cleared so the zip can be updated.
						var tempInstallFile = packageInstallDirectory.CopyTo(installDirectory.FullName + ".tmp", true);
						tempInstallFile.IsReadOnly = false;
						using (var zFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(tempInstallFile.FullName))
						{
							var zEntry = zFile.GetEntry(iniFi.Name);
							// An ini entry from the base zip is deleted in its own update first,
							// so the Add below leaves a single saas.ini entry.
							if (zEntry != null)
							{
								zFile.BeginUpdate();
								zFile.Delete(zEntry);
								zFile.CommitUpdate();
							}
							zFile.BeginUpdate();
							zFile.Add(iniFi.FullName, iniFi.Name);
							zFile.CommitUpdate();
						}
						// The move runs after the ZipFile is disposed, and only a finished zip
						// ever gets the final name the fast path checks.
						File.Move(tempInstallFile.FullName, installDirectory.FullName);
						installDirectory.Refresh();
					}
				}
				return installDirectory.FullName;
			}
			catch (Exception ex)
			{
				throw new RedHatInstallationPackageException(S._E(@"An error occurred while attempting to create RedHat installer package."), ex);
			}
        }

        /// <summary>
        /// Writes a [SaaS] section with poll periods of 1800 and 60 seconds, the server URL, and
        /// the access key passed through the Encrypt extension; the using block closes the file
        /// before the zip step reads it.
        /// </summary>
        void CreateSaasIniFile(FileInfo iniFi, string server_url, string clientaccesskey)
        {
            using (var iniWriter = new StreamWriter(iniFi.FullName))
            {
                iniWriter.WriteLine(@"[SaaS]");
                iniWriter.WriteLine(@"get_sleep_period_seconds=1800");
                iniWriter.WriteLine(@"post_sleep_period_seconds=60");
                iniWriter.WriteLine(@"server_url=" + server_url);
                iniWriter.WriteLine(@"access_key=" + clientaccesskey.Encrypt());
                iniWriter.Flush();
            }
        }

    }
    /// <summary>
    /// Marked Serializable and given the serialization constructor so it can be serialized through
    /// ExceptionBase.
    /// </summary>
    [Serializable]
    class RedHatInstallationPackageException : ExceptionBase
    {
        public RedHatInstallationPackageException()
        {
        }

        public RedHatInstallationPackageException(ExceptionMessage message)
            : base(message)
        {
        }

        public RedHatInstallationPackageException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public RedHatInstallationPackageException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
