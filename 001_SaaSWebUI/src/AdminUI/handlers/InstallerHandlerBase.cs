/*
 * Base class for installer download handlers. Subclasses implement ProcessRequest and use these
 * helpers for several jobs: reading per-tenant settings through IConfigServiceAPI, resolving the
 * installer folder from ImInstallerPath, and writing installer bytes fetched from the database to
 * disk. Other helpers code-sign a file or wrap an MSI in a 7-Zip self-extracting executable.
 * Missing required settings or installer bytes raise the dedicated exception types declared
 * alongside. The only mutable state is _error, appended to by ErrorEventHandler and read by
 * subclasses; IsReusable is false, so it belongs to one request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web;
using DataLayer.Extensions;
using SaaS.Exceptions;
using SaaS.Shared;
using SevenZip;
using CentralConfig.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using DataLayer;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Download the SaaS client installer
    /// </summary>
    public abstract class InstallerHandlerBase : IHttpHandler
    {
        #region Constants

        /// <summary>
        ///     Client installer editions.
        /// </summary>
        protected enum InstallerEdition
        {
            /// <summary>
            /// CreateInstallerFile sends the member name as the installer type string, so renaming
            /// a member changes which database record is requested.
            /// </summary>
            ClientInstaller,
            GatewayInstaller,
            GatewayDCInstaller,
            StandalonePackage,
        }

        #endregion
        #region Fields

        /// <summary>
        /// Subsystem identifier passed to the log calls here and in subclasses.
        /// </summary>
        protected SubSystemID SubSystemId = SubSystemID.IMInstaller;

        /// <summary>
        /// Holds nonempty stderr lines from ErrorEventHandler, each followed by a space; empty
        /// means nothing was reported.
        /// </summary>
        protected string _error = string.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// False makes ASP.NET create a new handler instance for each request, so _error never
        /// carries over between requests.
        /// </summary>
        public virtual bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Process the download request
        /// </summary>
        /// <param name="context">HttpContext which contains website host name.</param>
        public abstract void ProcessRequest(HttpContext context);

        #endregion

        #region Methods

        /// <summary>
        /// Get Client Authentication Key
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>Client Authentication Key</returns>
        protected virtual string GetClientAuthenticationKey(SessionContext sessionContext)
        {
            // The key is looked up by the session's application ID; null or empty counts as
            // unconfigured and throws, so callers only ever receive a nonempty key.
            var clientAccessKey = ServiceFactory.GetService<IConfigServiceAPI>().GetClientAuthenticationKey(sessionContext.ApplicationID());
            if (string.IsNullOrEmpty(clientAccessKey))
            {
                throw new IMInstallerClientAuthenticationKeyConfigurationException(S._E("The ClientAuthenticationKey property is not configured for '{0}'.", sessionContext.ApplicationID()));
            }

            return clientAccessKey;
        }

        /// <summary>
        /// Get Client Request Base Address
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>Client Request Base Address</returns>
        protected virtual string GetClientRequestBaseAddress(SessionContext sessionContext)
        {
            // Same lookup and check as the key; the returned address has surrounding whitespace
            // trimmed.
            var clientRequestUrl = ServiceFactory.GetService<IConfigServiceAPI>().GetClientRequestBaseAddress(sessionContext.ApplicationID());
            if (string.IsNullOrEmpty(clientRequestUrl))
            {
                throw new IMInstallerClientRequestBaseAddressConfigurationException(S._E("The ClientRequestBaseAddress property is not configured for '{0}'.", sessionContext.ApplicationID()));
            }
            return clientRequestUrl.Trim();
        }

        /// <summary>
        /// Get Latest Client Agent Version for the tenant
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>Latest Client Agent Version</returns>
        protected virtual string GetLatestClientAgentVersion(SessionContext sessionContext, string clientPlatform)
        {
            // Unlike the two lookups above, the result is not checked and is returned unchanged,
            // even when null or empty.
            return ServiceFactory.GetService<IConfigServiceAPI>().GetClientAgentVersionByPlatform(sessionContext.ApplicationID(), clientPlatform);
        }

        /// <summary>
        /// Get installer path
        /// </summary>
        /// <param name="installerFolder">
        /// Installer folder.
        /// </param>
        /// <returns>
        /// </returns>
        /// <exception cref="IMInstallerPathConfigurationException">
        /// </exception>
        protected string GetInstallerPath(string installerFolder)
        {
            // The trailing slash is removed so exactly one separator joins the folder: setting
            // ~/Installers/ with folder HPUXClientInstaller gives
            // ~/Installers/HPUXClientInstaller, a virtual path that callers map to disk.
            var localInstallerPath = VirtualPathUtility.RemoveTrailingSlash(ConfigurationManager.AppSettings["ImInstallerPath"]);
            if (string.IsNullOrEmpty(localInstallerPath))
            {
                throw new IMInstallerPathConfigurationException(S._E("The ImInstallerPath application setting is not configured."));
            }

            return localInstallerPath + "/" + installerFolder;
        }

        /// <summary>
        /// CodeSign Tenant's Customized setup file
        /// </summary>
        /// <param name="tenantSetupFi">FileInfo of the tenant installer file to be signed</param>
        protected void CodeSignSetupFile(FileInfo tenantSetupFi, HttpContext context)
        {
            // Reads the certificate ID from ImCodeSignCertID, loads that certificate through the
            // config service, decrypts its stored password and signs the file in place with a
            // timestamp.
            try
            {
                string codeSignCertId = ConfigurationManager.AppSettings["ImCodeSignCertID"];
                FRSCertificate frsCert = ServiceFactory.GetService<IConfigServiceAPI>().GetFRSCertificateByID(codeSignCertId);
                string certPassword = SecuredField.DecryptString(frsCert.CertificatePassword, new SymmetricKey("frs", "frs", SymmetricKeyType.Aes));
                CodeSigner.Sign(tenantSetupFi.FullName, frsCert.Certificate, certPassword, "http://timestamp.verisign.com/scripts/timstamp.dll");
            }
            catch (Exception exc)
            {
                // Every failure here, including a missing setting or certificate, is logged and
                // swallowed, so the caller carries on with the file unsigned.
                var logAccess = new LogAccess();
                logAccess.LogError(
                        SubSystemId,
                        new LoggingContext(),
                        exc,
                        "Failed to code sign the executable being downloaded. Please make sure code signing certificate is properly deployed and the corresponding application settings are configured.");
            }
        }

        /// <summary>
        /// Create a SelfExtract (EXE) zip file which have a MSI file and execute it command.
        /// </summary>
        /// <param name="msiFullName"></param>
        /// <param name="postExtractCmd"></param>
        /// <param name="exeFullName"></param>
        protected void BuildSelfExtractingSetup(string msiFullName, string postExtractCmd, string exeFullName)
        {
            // Compresses the single MSI into an in-memory 7z archive, then writes it behind the
            // 7zS.sfx module from the sfx folder next to the assembly as exeFullName.
            using (MemoryStream archiveStream = new MemoryStream())
            {
                //Initializes SevenZipSharp to work on 32-bit workstation.
                string executingDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                // The native 7-Zip library is loaded from this assembly's directory; CodeBase
                // gives the assembly's original location rather than a shadow-copy location.
                SevenZipCompressor.SetLibraryPath(executingDir);

                // Init 7z.exe
                SevenZipCompressor compressor = new SevenZipCompressor();

                // Init Sfx module.
                SevenZipSfx sfx = new SevenZipSfx();

                // Use speficied sfx module.
                sfx.ModuleFileName = Path.Combine(executingDir, "sfx\\7zS.sfx");

                // Prepare the argument for the extraction execution
                Dictionary<string, string> args = new Dictionary<string, string>();
                // ExecuteFile gets only the MSI's file name, and ExecuteParameters has each double
                // quote backslash-escaped, so /qn TARGETDIR="C:\App" is passed as /qn
                // TARGETDIR=\"C:\App\".
                args.Add("ExecuteFile", Path.GetFileName(msiFullName));

                // Add command to extract file after install.
                // Escape the double quote before passing the parameters to the sfx module
                args.Add("ExecuteParameters", postExtractCmd.Replace("\"", "\\\""));

                string[] files = new string[] { msiFullName };

                // Compress it.
                compressor.CompressFiles(archiveStream, files);

                // make SFX module to executable file
                sfx.MakeSfx(archiveStream, args, exeFullName);
            }
        }

        /// <summary>
        /// Returns the ImInstallerSetupCertificateFileName setting and throws when it is missing or
        /// empty.
        /// </summary>
        protected string GetInstallerSetupCertificateFileName()
        {
            string windowsInstallerSignatureFile = ConfigurationManager.AppSettings["ImInstallerSetupCertificateFileName"];
            if (string.IsNullOrEmpty(windowsInstallerSignatureFile))
            {
                throw new IMInstallerCertificateConfigurationException(S._E("The ImInstallerSetupCertificateFileName application setting is not configured."));
            }
            return windowsInstallerSignatureFile;
        }

        /// <summary>
        /// Fetches the installer bytes for version, platform and edition and writes them to path,
        /// replacing any existing file through FileMode.Create; a null or empty array throws before
        /// the disk is touched.
        /// </summary>
        protected void CreateInstallerFile(String path, String version, String platform, InstallerEdition edition)
        {
            byte[] data = ServiceFactory.GetService<IConfigServiceAPI>().GetInstallerByInstallerTypePlatformVersion(
                version, platform, edition.ToString());

            if (data == null || data.Length == 0)
            {
                throw new IMInstallerBinaryDataReadException(S._E("Unable to fetch {0} {1} version {2} binary data from database.", platform, edition, version));
            }

            string directory = Path.GetDirectoryName(path);

            if (directory.Length > 0) // Path.GetDirectoryName(path) will return an empty string when there's no root folder
            {
                // Before we can save the binary, we have to make sure the binary folder exists and is empty
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                else
                {
                    // An existing folder first has every file directly inside it deleted, while
                    // subfolders stay; both catch blocks ignore deletion failures, so leftover
                    // files never stop the write.
                    try
                    {
                        foreach (string file in Directory.GetFiles(directory))
                        {
                            File.Delete(file);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // It's Okay if we can't delete the files.
                    }
                    catch (Exception)
                    {
                        // It's Okay if we can't delete the files.
                    }
                }
            }

            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Matches DataReceivedEventHandler so it can be attached to Process.ErrorDataReceived;
        /// lines a and b give "a b ", and the null Data sent when the stream closes is skipped.
        /// </summary>
        protected void ErrorEventHandler(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                _error = _error + e.Data + " ";
            }
        }

        /// <summary>
        /// Standard output lines are received and discarded.
        /// </summary>
        protected void OutputEventHandler(object sender, DataReceivedEventArgs e)
        {
        }

        #endregion
    }

    /// <summary>
    /// Thrown by GetInstallerSetupCertificateFileName when its setting is missing.
    /// </summary>
    [Serializable]
    internal class IMInstallerCertificateConfigurationException : ExceptionBase
    {
        #region Constructors and Destructors

        public IMInstallerCertificateConfigurationException()
        {
        }

        public IMInstallerCertificateConfigurationException(ExceptionMessage message)
            : base(message)
        {
        }

        public IMInstallerCertificateConfigurationException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public IMInstallerCertificateConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }

    /// <summary>
    /// Thrown by GetInstallerPath when ImInstallerPath is missing or empty.
    /// </summary>
    [Serializable]
    internal class IMInstallerPathConfigurationException : ExceptionBase
    {
        #region Constructors and Destructors

        public IMInstallerPathConfigurationException()
        {
        }

        public IMInstallerPathConfigurationException(ExceptionMessage message)
            : base(message)
        {
        }

        public IMInstallerPathConfigurationException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public IMInstallerPathConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
    /// <summary>
    /// Thrown by GetClientRequestBaseAddress when the tenant has no base address.
    /// </summary>
    [Serializable]
    internal class IMInstallerClientRequestBaseAddressConfigurationException : ExceptionBase
    {
        #region Constructors and Destructors

        public IMInstallerClientRequestBaseAddressConfigurationException()
        {
        }

        public IMInstallerClientRequestBaseAddressConfigurationException(ExceptionMessage message)
            : base(message)
        {
        }

        public IMInstallerClientRequestBaseAddressConfigurationException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public IMInstallerClientRequestBaseAddressConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }

    /// <summary>
    /// Thrown by GetClientAuthenticationKey when the tenant has no key.
    /// </summary>
    [Serializable]
    internal class IMInstallerClientAuthenticationKeyConfigurationException : ExceptionBase
    {
        #region Constructors and Destructors

        public IMInstallerClientAuthenticationKeyConfigurationException()
        {
        }

        public IMInstallerClientAuthenticationKeyConfigurationException(ExceptionMessage message)
            : base(message)
        {
        }

        public IMInstallerClientAuthenticationKeyConfigurationException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public IMInstallerClientAuthenticationKeyConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }

    /// <summary>
    /// Thrown by CreateInstallerFile when no installer bytes come back.
    /// </summary>
    [Serializable]
    internal class IMInstallerBinaryDataReadException : ExceptionBase
    {
        #region Constructors and Destructors

        public IMInstallerBinaryDataReadException()
        {
        }

        public IMInstallerBinaryDataReadException(ExceptionMessage message)
            : base(message)
        {
        }

        public IMInstallerBinaryDataReadException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public IMInstallerBinaryDataReadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
