using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Services;
using ICSharpCode.SharpZipLib.Zip;
using SaaS.Exceptions;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using DataLayer;
using DataLayer.Extensions;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Client installer MSI package handler.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ClientInstallerMsiHandler : InstallerHandlerBase
    {
        private static readonly object MsiFileLock = new object();

        /// <summary>
        /// Handles HTTP requests.
        /// </summary>
        /// <param name="context">The web context.</param>
        public override void ProcessRequest(HttpContext context)
        {
            //// GetSession from current http context
            var sessionContext = new SessionContext(ContextConverter.Convert(context));

            //// AppID for the logged in user. This value will be integrated into the client installer filename
            //// to distinguish between clients for installations targeting non-system catalogs. 
            var appId = sessionContext.ApplicationID();
            //// Remove invalid characters.
            var invalidChars = new string(Path.GetInvalidFileNameChars());
            var invalidRegex = new Regex($"[{Regex.Escape(invalidChars)}]");
            appId = invalidRegex.Replace(appId, "_");

            var zipFileName = $"MSIPackage({appId}).zip";
            try
            {
                //// Client request base address
                var clientRequestUrl = GetClientRequestBaseAddress(sessionContext);
                //// Get clientauthenticationkey used to generate readmetext.txt
                var clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);
                //// installer Path
                var installerPath = Path.Combine(
                    GetInstallerPath(InstallerEdition.ClientInstaller.ToString()),
                    clientAuthenticationKey);
                var msiBasePath = Path.Combine(installerPath, "MSIPackage");
                var agentVersion = GetLatestClientAgentVersion(sessionContext, "Windows");
                var msiFileName = $"ClientInstallation_{agentVersion}.msi";
                //// Return zip file refrence
                var tenantZipFile = new FileInfo(context.Server.MapPath(Path.Combine(installerPath, zipFileName)));
                var msiFileRootDir = new FileInfo(context.Server.MapPath(Path.Combine(msiBasePath, msiFileName)));
                //// Prevent multiple threads from deleting each other's files
                //// by preventing multiple threads from creating the standalone package
                //// at the same time
                //// Use a lock here since the possible
                //// delete would be a rare case
                byte[] zipBytes;
                lock (MsiFileLock)
                {
                    //// Check if msi file exists. 
                    if (!msiFileRootDir.Exists)
                    {
                        //// Check whether directory is a valid filename.
                        if (!string.IsNullOrEmpty(msiFileRootDir.DirectoryName))
                        {
                            //// Create package
                            CreateInstallerFile(Path.Combine(context.Server.MapPath(msiBasePath), msiFileName), agentVersion, "Windows", InstallerEdition.ClientInstaller);
                        }
                    }
                    else
                    {
                        //// Delete all msi files that do not match the current version number
                        foreach (var file in Directory.GetFiles(msiFileRootDir.DirectoryName).Where(file => !file.EndsWith(msiFileName)))
                        {
                            File.Delete(file);
                        }
                    }

                    //// Check if zip file exists. 
                    if (tenantZipFile.Exists)
                    {
                        //// Delete old zip package
                        File.Delete(tenantZipFile.FullName);
                    }

                    //// Get the value of the query string parameter CLNTCFGDEFOU. If it contains a value write it to the readme.
                    var clntcfgdefouValue = context.Request.QueryString.Get("CLNTCFGDEFOU");
                    //// Prepare a text template for readme.txt
                    var readMeText = string.Format(ReadMeTextTemplate, agentVersion, clientAuthenticationKey.Encrypt(), clientRequestUrl, string.IsNullOrEmpty(clntcfgdefouValue) ? " " : $" CLNTCFGDEFOU={clntcfgdefouValue.Quoted()} ");
                    var buffer = new byte[readMeText.Length * sizeof(char)];
                    Buffer.BlockCopy(readMeText.ToCharArray(), 0, buffer, 0, buffer.Length);
                    //// Copy to readme.txt file
                    using (var fileStream = new FileStream(Path.Combine(context.Server.MapPath(msiBasePath), "readme.txt"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        fileStream.SetLength(buffer.Length);
                        fileStream.Write(buffer, 0, buffer.Length);
                        fileStream.Flush();
                    }

                    ZipFolder(context.Server.MapPath(installerPath), "MSIPackage", tenantZipFile);
                    zipBytes = File.ReadAllBytes(tenantZipFile.FullName);
                }

                context.Response.ContentType = "application/octet-stream";
                context.Response.Headers.Add("Accept-Ranges", "bytes");
                context.Response.Headers.Add("Content-Disposition", $"attachment; filename={tenantZipFile.Name.Quoted()}");
                context.Response.BinaryWrite(zipBytes);
            }
            catch (Exception ex)
            {
                new LogAccess().LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write($"Client installer MSI download failed: {ex.GetNestedMessages()}<br/>Error code: {ex.GetErrorCode()}");
            }
        }

        /// <summary>
        /// Creates a zip file from a folder.
        /// </summary>
        /// <param name="basePath"> The base path. </param>
        /// <param name="targetFolder"> The target folder. </param>
        /// <param name="zipFileInfo"> The zip output file. </param>
        private void ZipFolder(string basePath, string targetFolder, FileInfo zipFileInfo)
        {
            ZipOutputStream zipStream = new ZipOutputStream(File.OpenWrite(zipFileInfo.FullName));
            ArrayList fileInfoArray = new ArrayList();
            BuildFileInfoArray(Path.Combine(basePath, targetFolder), fileInfoArray);
            foreach (FileInfo file in fileInfoArray)
            {
                ZipEntry entry =
                    new ZipEntry(file.FullName.Replace(
                        Path.Combine(basePath, targetFolder) + Path.DirectorySeparatorChar,
                        string.Empty))
                    { CompressionMethod = CompressionMethod.Deflated };
                zipStream.PutNextEntry(entry);
                FileStream stream = File.OpenRead(file.FullName);
                byte[] buffer = new byte[1024];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    zipStream.Write(buffer, 0, count);
                }
                stream.Close();
            }
            zipStream.CloseEntry();
            zipStream.Close();
        }

        /// <summary>
        /// Builds the file info array by the specified path.
        /// </summary>
        /// <param name="path"> The path to return. </param>
        /// <param name="fileInfoArray"> List of file info items. </param>
        private static void BuildFileInfoArray(string path, ArrayList fileInfoArray)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            fileInfoArray.AddRange(directory.GetFiles());
            DirectoryInfo[] directories = directory.GetDirectories();
            if (directories.Length != 0)
            {
                foreach (DirectoryInfo info in directories)
                {
                    BuildFileInfoArray(info.FullName, fileInfoArray);
                }
            }
        }

        protected string ReadMeTextTemplate = @"*** Heat Discovery Agent Unattended Deployment Instruction ***

This archive contains the MSI package that can be used for unattended deployment of the Heat Discovery Agent.The following command has been customized for your organization.  Please extract and save the msi file and simply replace <PATH> with the correct path and execute the command.

msiexec.exe /package ""<***PATH***>\ClientInstallation_{0}.msi"" CLNTCFGCAK={1} CLNTCFGBASEURL={2}{3}/quiet 

By default the log files located at ""%ProgramFiles(x86)%\Common Files\BRADALIN\Logs""To change the default location for the Log files replace the <LogsFolder> with the correct path and execute below command.

msiexec.exe /package ""<***PATH***>\ClientInstallation_{0}.msi"" CLNTCFGCAK={1} CLNTCFGBASEURL={2} BRADALIN_LOGSFOLDER=""<***LogsFolder***>""{3}/quiet 

";
    }
}
