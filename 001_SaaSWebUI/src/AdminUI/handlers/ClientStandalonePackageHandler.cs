/*
 * Serves each tenant a zip of the Windows standalone client for the latest agent version, and
 * builds that zip on the first request for it. ProcessRequest reads the base URL, authentication
 * key, installer folder and agent version from the session, then calls GetStandalonePackage to get
 * a physical path and streams that file under a download name made from the version and the
 * cleaned application ID. GetStandalonePackage returns the per-key copy if it exists. Otherwise,
 * under a static lock, it makes sure a shared generic zip exists, writes a config.ini into the
 * key's folder, copies the generic zip to a .tmp file, replaces the ini entry inside it and
 * renames it into place. Any failure is logged and shown as an HTML message.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Services;
using SaaS.WebUI.Context;
using DataLayer;
using DataLayer.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Client Standalone Package Handler.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ClientStandalonePackageHandler : InstallerHandlerBase
    {
        /// <summary>
        /// Folder name passed to GetInstallerPath; it becomes the root that holds the generic zip
        /// and one subfolder per authentication key.
        /// </summary>
        private const string PACKAGEDIRECTORY = "ClientStandalonePackage";
        /// <summary>
        /// Prefix of both the cached file and the download name: for version 1.2 the disk file is
        /// DiscoStandaloneClient_1.2.zip and the download is sent as
        /// DiscoStandaloneClient_1.2(app_1).zip.
        /// </summary>
        private const string PACKAGEFILENAME = "DiscoStandaloneClient";

        /// <summary>
        /// Handles HTTP requests.
        /// </summary>
        /// <param name="context">The web context.</param>
        public override void ProcessRequest(HttpContext context)
        {
            // Created before the try so the catch block can still log with the session's context.
            var sessionContext = new SessionContext(ContextConverter.Convert(context));
            try
            {
                var clientRequestUrl = GetClientRequestBaseAddress(sessionContext);

                var clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);

                var installerPath = GetInstallerPath(PACKAGEDIRECTORY);

                var agentVersion = GetLatestClientAgentVersion(sessionContext, "Windows");

                // Returns a physical path, which is what WriteFile below is given.
                var standalonePackage = GetStandalonePackage(clientAuthenticationKey, clientRequestUrl, installerPath, agentVersion, context);

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");
                // Remove invalid characters.
                var applicationId = sessionContext.ApplicationID();
                // Every character that is invalid in a file name is put into one escaped regex
                // character class, so each occurrence becomes "_", e.g. "a:b" becomes "a_b".
                var invalidChars = new string(Path.GetInvalidFileNameChars());
                var invalidRegex = new Regex($"[{Regex.Escape(invalidChars)}]");
                applicationId = invalidRegex.Replace(applicationId, "_");

                context.Response.Headers.Add(
                    "Content-Disposition",
                    $@"attachment; filename=""{PACKAGEFILENAME}_{agentVersion}({applicationId}).zip""");
                // The cached file has no application ID in its name; only the header's download
                // name carries it.
                context.Response.WriteFile(standalonePackage);
            }
            catch (Exception ex)
            {
                // Reached both for errors in the session lookups and for the
                // ClientStandalonePackageException thrown by GetStandalonePackage.
                new LogAccess().LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write($"Client standalone package download failed: {ex.GetNestedMessages()}<br/>Error code: {ex.GetErrorCode()}");
            }
        }

        /// <summary>
        /// Returns the standalone package name.
        /// </summary>
        /// <param name="clientAuthenticationKey">The client authentication key.</param>
        /// <param name="clientRequestUrl">The client request URL.</param>
        /// <param name="localInstallerPath">The local installer path.</param>
        /// <param name="agentVersion">The agent version.</param>
        /// <param name="context">The HTTPContext.</param>
        /// <returns>The standalone package name.</returns>
        private string GetStandalonePackage(string clientAuthenticationKey, string clientRequestUrl, string localInstallerPath, string agentVersion, HttpContext context)
        {
            try
            {
                // localInstallerPath is a virtual path, so it is mapped to disk before any file
                // checks.
                var installerPath = context.Server.MapPath(localInstallerPath);
                var tenantInstallerDirectory = Path.Combine(installerPath, clientAuthenticationKey);
                // Cache path is <root>/<key>/DiscoStandaloneClient_<version>.zip, so a new agent
                // version gets a new file name and a fresh build.
                var tenantInstallerFi = new FileInfo(Path.Combine(tenantInstallerDirectory, $"{PACKAGEFILENAME}_{agentVersion}.zip"));
                // Fast path without the lock: the final name only appears after the completed .tmp
                // file is renamed, so an existing file is a finished package.
                if (tenantInstallerFi.Exists)
                {
                    return tenantInstallerFi.FullName;
                }

                //// Prevent multiple threads from deleting each other's files
                //// by preventing multiple threads from creating the standalone package
                //// at the same time
                lock (_packageLock)
                {
                    //// Check again, might have been created since the lock was issued
                    tenantInstallerFi.Refresh();
                    // Checked again after the lock, because another request may have finished the
                    // build while this one waited.
                    if (!tenantInstallerFi.Exists)
                    {
                        // The generic zip sits at the root and is shared by all keys; it is built
                        // once per version and then only copied.
                        var geenrericInstallerFi = new FileInfo(Path.Combine(installerPath, $"{PACKAGEFILENAME}_{agentVersion}.zip"));

                        if (!geenrericInstallerFi.Exists)
                        {
                            CreateInstallerFile(geenrericInstallerFi.FullName, agentVersion, "Windows", InstallerEdition.StandalonePackage);
                        }

                        //// Create directory
                        var tenantInstallerDi = new DirectoryInfo(tenantInstallerDirectory);
                        if (!tenantInstallerDi.Exists)
                        {
                            tenantInstallerDi.Create();
                        }

                        //// Create saas ini file
                        var iniFileName = "config.ini";
                        var iniFi = new FileInfo(Path.Combine(tenantInstallerDirectory, iniFileName));
                        // An existing config.ini is kept as is, so the URL and key written the
                        // first time are reused on later builds in this folder.
                        if (!iniFi.Exists)
                        {
                            this.CreateSaasIniFile(iniFi, clientRequestUrl, clientAuthenticationKey);
                        }

                        //// Copy existing one to client folder, under a temporary name until it is complete
                        var tempInstallerFi = geenrericInstallerFi.CopyTo(tenantInstallerFi.FullName + ".tmp", true);

                        //// Set it as non readOnly
                        tempInstallerFi.IsReadOnly = false;
                        //// Update package. SharpZipLib.Zip.ZipEventHandler
                        //// update zip file stream can not be read for write at the same time
                        using (var zipFile = new ZipFile(tempInstallerFi.FullName))
                        {
                            // Path of the ini entry inside the archive, using a backslash
                            // separator.
                            var clientInfFi = "HEAT Software\\" + iniFi.Name;
                            var entry = zipFile.GetEntry(clientInfFi);
                            // Any old entry is removed in its own update first, so the Add below
                            // doesn't leave two entries with the same name.
                            if (entry != null)
                            {
                                zipFile.BeginUpdate();
                                zipFile.Delete(entry);
                                zipFile.CommitUpdate();
                            }

                            //// Add CAK Info File
                            zipFile.BeginUpdate();
                            // Adds the tenant's ini from disk under the same archive path.
                            zipFile.Add(iniFi.FullName, clientInfFi);
                            zipFile.CommitUpdate();
                        }

                        //// Publish the completed package under its final name
                        File.Move(tempInstallerFi.FullName, tenantInstallerFi.FullName);
                        // Refreshes the cached state so the FileInfo reflects the renamed file.
                        tenantInstallerFi.Refresh();
                    }
                }

                // Reached both after building and when another request built the file while this
                // one waited for the lock.
                return tenantInstallerFi.FullName;
            }
            catch (Exception ex)
            {
                // Wraps every failure in the build, including IO errors, with the original as the
                // inner exception.
                throw new ClientStandalonePackageException(S._E("An error occurred while attempting to create Client standalone package."), ex);
            }
        }

        /// <summary>
        /// Overwrites the file with three lines, "[SaaS]", "server_url=&lt;url&gt;" and
        /// "access_key=&lt;encrypted key&gt;"; the key is stored only in its Encrypt form.
        /// </summary>
        private void CreateSaasIniFile(FileInfo iniFi, string server_url, string clientaccesskey)
        {
            using (var sw = new StreamWriter(iniFi.FullName))
            {
                sw.WriteLine("[SaaS]");
                sw.WriteLine("server_url=" + server_url);
                sw.WriteLine("access_key=" + clientaccesskey.Encrypt());
                sw.Flush();
            }
        }

        /// <summary>
        /// Static, so one lock serialises package builds for all keys and all handler instances in
        /// the process.
        /// </summary>
        private static object _packageLock = new object();
    }

    /// <summary>
    /// Carries build failures from GetStandalonePackage; every constructor passes through to the
    /// base, and the serialization constructor lets it be rebuilt from serialized data.
    /// </summary>
    [Serializable()]
    internal class ClientStandalonePackageException : SaaS.Exceptions.ExceptionBase
    {
        public ClientStandalonePackageException()
        {
        }

        public ClientStandalonePackageException(SaaS.Shared.ExceptionMessage message) : base(message)
        {
        }

        public ClientStandalonePackageException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public ClientStandalonePackageException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
