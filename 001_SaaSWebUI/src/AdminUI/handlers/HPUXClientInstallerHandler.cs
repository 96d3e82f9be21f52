/*
 * Serves a per-tenant HP-UX client installer as a zip download. ProcessRequest gathers the
 * tenant's request base address, client authentication key, installer folder and latest HP-UX
 * agent version through the base-class helpers. GetInstallationPackage then returns a finished zip
 * or builds one. To build it, it fetches the bare versioned installer from the database if absent,
 * writes a saas.ini with the server URL and encrypted key into a per-key subfolder, and injects
 * that file into a copy of the bare zip. Any exception along the way becomes an HTML error page
 * instead of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using CentralConfig.Contract;
using DataLayer.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.AdminUI.handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class HPUXClientInstallerHandler : InstallerHandlerBase
    {
        #region Fields

        /// <summary>
        /// Static, so one lock serializes package builds across all requests in the application
        /// domain, for every key and version alike; serving a package that already exists does not
        /// take it.
        /// </summary>
        private static readonly object _packageLock = new object();

        /// <summary>
        /// Subfolder appended to the ImInstallerPath setting; its mapped folder holds the bare
        /// versioned zips and one subfolder per client authentication key.
        /// </summary>
        private const string PACKAGEDIRECTORY = "HPUXClientInstaller";
        /// <summary>
        /// Shared prefix of both the bare and the per-key zip names, each of the form
        /// saasclient_hpux_&lt;version&gt;.zip.
        /// </summary>
        private const string PACKAGEFILENAME = "saasclient_hpux";

        #endregion Fields

        #region Public Methods and Operators

        /// <summary>
        /// Download HPUX SaaS client installer
        /// </summary>
        /// <param name="context">HttpContext which contains website host name.</param>
        public override void ProcessRequest(HttpContext context)
        {
            SessionContext sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            LogAccess logAccess = new LogAccess();

            // The first three lookups throw a configuration exception when their setting is
            // missing, which the catch below reports; the build needs all four values.
            try
            {
                // Get client request base address
                string clientRequestUrl = GetClientRequestBaseAddress(sessionContext);

                // Get client authentication key
                string clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);

                // Get the local installer folder
                string localInstallerPath = GetInstallerPath(PACKAGEDIRECTORY);

                // Get latest Saas client agent version
                string agentVersion = GetLatestClientAgentVersion(sessionContext, "HPUX");

                // Get the installation package which will be sent to client
                string installerBinaryPath = GetInstallationPackage(clientAuthenticationKey, clientRequestUrl, localInstallerPath, agentVersion, context);

                // An error occurred while building the installation package
                if (!string.IsNullOrEmpty(_error.ToString()))
                {
                    // _error is the base-class buffer filled by ErrorEventHandler; a nonempty
                    // value ends the request with an HTML page carrying the SelfDownloadClientFail
                    // code instead of the zip.
                    var errMsg = "HPUX installer client installer download failed: " + _error + ".";
                    logAccess.LogError(
                        "HPUXClientInstallerHandlerProcessRequest",
                        SubSystemId,
                        LoggingContext.FromSessionContext(sessionContext),
                        errMsg);
                    context.Response.ContentType = "text/html";
                    context.Response.Write(string.Format("{0}<br/>Error code: {1}", HttpUtility.HtmlEncode(errMsg), ErrorCode.SelfDownloadClientFail));

                    return;
                }

                // Write out the installation package
                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");

                // replace one or more invalid characters in tenant id which is case saas handler failure
                string appId = sessionContext.ApplicationID();
                // The application ID goes into the Content-Disposition file name, so each
                // character from Path.GetInvalidFileNameChars becomes an underscore; Regex.Escape
                // keeps characters such as backslash literal inside the character class. For
                // example, ID acme/east with version 2.1 yields
                // saasclient_hpux_2.1(acme_east).zip.
                string invalidChars = new string(Path.GetInvalidFileNameChars());
                Regex selectRegex = new Regex("[" + Regex.Escape(invalidChars) + "]");
                appId = selectRegex.Replace(appId, "_");

                // Write version number as part of installer name
                context.Response.Headers.Add(
                    "Content-Disposition",
                    "attachment; filename=\"saasclient_hpux_" + agentVersion + "(" + appId + ").zip\"");

                // Write zip file
                context.Response.WriteFile(installerBinaryPath);
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups or from the build (wrapped as
                // HPUXInstallationPackageException) are logged as fatal and reported as HTML, with
                // the nested messages and error code both encoded.
                logAccess.LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write(
                    "HPUX client installer download failed: " + HttpUtility.HtmlEncode(ex.GetNestedMessages()) + "<br/>Error code: " + HttpUtility.HtmlEncode(Convert.ToString(ex.GetErrorCode())));
            }
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Creates an installation package
        /// </summary>
        /// <param name="clientAuthenticationKey"> </param>
        /// <param name="clientRequestUrl">
        /// Client Request Url.
        /// </param>
        /// <param name="agentVersion">
        /// Client Agent Version.
        /// </param>
        /// <returns>
        /// </returns>
        /// <exception cref="HPUXInstallationPackageException">
        /// </exception>
        private string GetInstallationPackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath, string agentVersion, HttpContext context)
        {
            // Returns <mapped folder>\<key>\saasclient_hpux_<version>.zip, building it at most
            // once per key and version; a new agent version gives a new file name and so a new
            // build.
            try
            {
                string mappedInstallerPath = context.Server.MapPath(localInstallerPath);

                // buildPath: <installerFilePath>\<ifngClientAccessKey>
                string buildPath = Path.Combine(mappedInstallerPath, clientAuthenticationKey);

                // packagePath: <installerFilePath>\
                var packageFi = new FileInfo(Path.Combine(buildPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));

                // Testing without the lock works because a package only appears under its final
                // name once complete, through the move at the end of the build.
                if (packageFi.Exists)
                {
                    return packageFi.FullName;
                }

                lock (_packageLock)
                {
                    // FileInfo caches Exists from its first query, so Refresh is needed to see a
                    // package another request finished while this one waited; without it the build
                    // would repeat and File.Move would throw on the existing target.
                    packageFi.Refresh();
                    if (!packageFi.Exists)
                    {
                        // specific bare version's installer path: <installerFilePath>\saasclient_hpux_Version.zip
                        var rootPackageFi = new FileInfo(Path.Combine(mappedInstallerPath, string.Format("{0}_{1}.zip", PACKAGEFILENAME, agentVersion)));

                        // The bare installer is fetched only when absent. CreateInstallerFile also
                        // deletes the other files directly in the mapped folder, such as bare zips
                        // of older versions, but leaves the per-key subfolders.
                        if (!rootPackageFi.Exists)
                        {
                            CreateInstallerFile(rootPackageFi.FullName, agentVersion, "HPUX", InstallerEdition.ClientInstaller);
                        }

                        // check if folders already exist under installer path. If not create them
                        var directoryInfo = new DirectoryInfo(buildPath);
                        if (!directoryInfo.Exists)
                        {
                            directoryInfo.Create();
                        }

                        // fsaasINI
                        var saasIniFi = new FileInfo(Path.Combine(buildPath, "saas.ini"));

                        // Create saas ini file
                        if (!saasIniFi.Exists)
                        {
                            // Written only when absent, so an existing saas.ini in the key folder
                            // is reused as it stands.
                            CreateSaasIniFile(saasIniFi, clientRequestUrl, clientAuthenticationKey);
                        }

                        // Copy the bare version installer from path: <installerFilePath>\saasclient_hpux_(VERSION).zip to: <installerFilePath>\(AuthenticationKey)\saasclient_hpux_(VERSION).zip
                        var tempPackageFi = rootPackageFi.CopyTo(packageFi.FullName + ".tmp", true);
                        // The copy targets <package>.tmp with overwrite allowed, so a temp file
                        // left by an earlier failed build is replaced. The read-only flag is
                        // cleared because the copy may carry it over from the source, and the zip
                        // must be updated in place.
                        tempPackageFi.IsReadOnly = false;

                        // Add saas.ini file to the cloned installer zip file
                        using (var zipFile = new ZipFile(tempPackageFi.FullName))
                        {
                            // Any saas.ini entry already in the bare zip is removed in its own
                            // update session before the tenant's file is added at the archive
                            // root, so the package ends with exactly one such entry.
                            var entry = zipFile.GetEntry(saasIniFi.Name);
                            if (entry != null)
                            {
                                zipFile.BeginUpdate();
                                zipFile.Delete(entry);
                                zipFile.CommitUpdate();
                            }

                            zipFile.BeginUpdate();
                            zipFile.Add(saasIniFi.FullName, saasIniFi.Name);
                            zipFile.CommitUpdate();
                        }

                        // Publish the completed package under its final name
                        File.Move(tempPackageFi.FullName, packageFi.FullName);
                        // The preceding move is what makes the package visible to the unlocked
                        // check above; Refresh updates the cached state before the path is
                        // returned.
                        packageFi.Refresh();
                    }
                }

                return packageFi.FullName;
            }
            catch (Exception exc)
            {
                // Database, file and zip failures are all wrapped, with the original kept as inner
                // exception.
                throw new HPUXInstallationPackageException(S._E("An error occurred while attempting to create HPUX installer package."), exc);
            }
        }

        /// <summary>
        /// Create saas.ini file for HP-UX installer
        /// </summary>
        /// <param name="iniFi">
        /// saas.ini File Instance.
        /// </param>
        /// <param name="server_url">
        /// IFN client request url.
        /// </param>
        private void CreateSaasIniFile(FileInfo iniFi, string server_url, string clientaccesskey)
        {
            // Writes a [SaaS] section with fixed get and post sleep periods of 1800 seconds (30
            // minutes) and 60 seconds, the server URL as given and the key passed through the
            // Encrypt extension; StreamWriter overwrites any existing file.
            using (StreamWriter writer = new StreamWriter(iniFi.FullName))
            {
                writer.WriteLine("[SaaS]");
                writer.WriteLine("get_sleep_period_seconds=1800");
                writer.WriteLine("post_sleep_period_seconds=60");
                writer.WriteLine("server_url=" + server_url);
                writer.WriteLine("access_key=" + clientaccesskey.Encrypt());
                writer.Flush();
            }
        }

        #endregion
    }

    /// <summary>
    /// Wraps any failure in GetInstallationPackage; the constructors mirror ExceptionBase,
    /// including the one used for deserialization.
    /// </summary>
    [Serializable]
    internal class HPUXInstallationPackageException : ExceptionBase
    {
        #region Constructors and Destructors

        public HPUXInstallationPackageException()
        {
        }

        public HPUXInstallationPackageException(ExceptionMessage message)
            : base(message)
        {
        }

        public HPUXInstallationPackageException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public HPUXInstallationPackageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
