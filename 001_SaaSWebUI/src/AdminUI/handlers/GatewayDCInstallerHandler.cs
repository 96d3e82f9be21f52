/*
 * Serves a tenant a signed self-extracting gateway setup exe for the latest Windows agent version,
 * and builds it on the first request. ProcessRequest gathers session values, calls
 * GetSelfExtractingSetup for a virtual path and sends that file as an attachment. It sends an HTML
 * error page instead when _error is set after the call or when an exception is thrown.
 * GetSelfExtractingSetup names the file from the version, an optional OU query value and the
 * cleaned tenant ID, and returns an existing file at once. Otherwise, under a static lock, it
 * makes sure the shared MSI exists, builds the exe from it with command-line properties and signs
 * it with CodeSignSetupFile.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Services;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using DataLayer;
using DataLayer.Extensions;
using SaaS.Exceptions;
using SaaS.Shared;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Gateway installer Datacenter Edition EXE package handler.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class GatewayDCInstallerHandler : InstallerHandlerBase
    {
        /// <summary>
        /// Handles HTTP requests.
        /// </summary>
        /// <param name="context">The web context.</param>
        public override void ProcessRequest(HttpContext context)
        {
            // The session is built from HttpContext.Current, not from the context parameter.
            SessionContext sessionContext = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
            // Created before the try so both the error branch and the catch block can log.
            var logger = new LogAccess();
            try
            {
                //// Client request base address
                var clientRequestUrl = GetClientRequestBaseAddress(sessionContext);
                //// Get clientauthenticationkey
                var clientAuthenticationKey = GetClientAuthenticationKey(sessionContext);
                //// installer Path
                var installerPath = GetInstallerPath(InstallerEdition.GatewayDCInstaller.ToString());
                //// Client agent latest version
                var agentVersion = GetLatestClientAgentVersion(sessionContext, "Windows");
                //// Return self extracting setup.exe filename
                var gatewaySelfExtractingSetup = GetSelfExtractingSetup(sessionContext.ApplicationID(), clientAuthenticationKey, clientRequestUrl, installerPath, agentVersion, context);

                // Checked only after a call that didn't throw; a non-empty _error sends an error
                // page with Installer_not_signed instead of the file.
                if (!string.IsNullOrEmpty(_error))
                {
                    var errMsg = "Gateway installer Datacenter Edition download failed: " + _error + ".";
                    logger.LogError("GatewayDCInstallerHandlerProcessRequest", SubSystemId, LoggingContext.FromSessionContext(sessionContext), errMsg);
                    context.Response.ContentType = "text/html";
                    context.Response.Write($"{errMsg}<br/>Error code: {ErrorCode.Installer_not_signed}");
                }
                else
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.Headers.Add("Accept-Ranges", "bytes");
                    // The download name is the text after the last '/' of the returned path, e.g.
                    // ".../key/GatewayDCSetup_1.2(t_1).exe" gives "GatewayDCSetup_1.2(t_1).exe".
                    context.Response.Headers.Add("Content-Disposition", $"attachment; filename=\"{gatewaySelfExtractingSetup.Substring(gatewaySelfExtractingSetup.LastIndexOf('/') + 1)}\"");
                    context.Response.WriteFile(gatewaySelfExtractingSetup);
                }
            }
            catch (Exception ex)
            {
                // Catches the wrapped exception from GetSelfExtractingSetup as well as errors in
                // the session lookups.
                logger.LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContext), ex);
                context.Response.ContentType = "text/html";
                context.Response.Write("Gateway Datacenter Edition installer download failed: " + ex.GetNestedMessages() + "<br/>Error code: " + ex.GetErrorCode());
            }
        }

        /// <summary>
        /// Returns the gateway self extracting package name.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        /// <param name="clientAuthenticationKey">The client authentication key.</param>
        /// <param name="clientRequestUrl">The client request URL.</param>
        /// <param name="gatewayInstallerPath">The gateway installer path.</param>
        /// <param name="agentVersion">The agent version.</param>
        /// <param name="context">The HTTPContext.</param>
        /// <returns>The gateway self extracting package name.</returns>
        private string GetSelfExtractingSetup(
            string tenantId,
            string clientAuthenticationKey,
            string clientRequestUrl,
            string gatewayInstallerPath,
            string agentVersion,
            HttpContext context)
        {
            try
            {
                //// Remove invalid characters.
                var invalidChars = new string(Path.GetInvalidFileNameChars());
                var invalidRegex = new Regex($"[{Regex.Escape(invalidChars)}]");
                // Every character that is invalid in a file name is replaced with "_", as in the
                // other handlers.
                tenantId = invalidRegex.Replace(tenantId, "_");
                // Get currently assigned AD OU.
                var ouValue = context.Request.QueryString.Get("CLNTCFGDEFOU");

                //// Build the filename
                var fileName = $"GatewayDCSetup_{agentVersion}{(ouValue.IsNullOrWhiteSpace() ? string.Empty : $"_{invalidRegex.Replace(ouValue.Replace(' ', '_'), "_")}")}({tenantId}).exe";
                ////Check if self extracting setup.exe file already exists. If yes return its name.
                var setUpFileDi = new DirectoryInfo(context.Server.MapPath(Path.Combine(gatewayInstallerPath, clientAuthenticationKey)));
                // Example file name: version 1.2, OU "Sales Team" and tenant "t:1" give
                // GatewayDCSetup_1.2_Sales_Team(t_1).exe, with spaces and then invalid characters
                // turned into underscores. An empty or whitespace OU adds nothing, so each OU gets
                // its own cached exe.
                var setUpFileFi = new FileInfo(Path.Combine(setUpFileDi.FullName, fileName));
                // An existing file is returned without taking the lock.
                if (setUpFileFi.Exists)
                {
                    // Returns a virtual path built from the inputs, not the physical FullName.
                    return string.Format("{0}/{1}/{2}", gatewayInstallerPath, clientAuthenticationKey, setUpFileFi.Name);
                }

                //// Prevent multiple threads from deleting each other's files
                //// by preventing multiple threads from creating the setup file
                //// at the same time
                lock (_selfExtractingSetupLock)
                {
                    // Refreshed and checked again under the lock, since another request may have
                    // built it while this one waited.
                    setUpFileFi.Refresh();
                    if (!setUpFileFi.Exists)
                    {
                        // One MSI per version sits at the installer root and is shared by all keys
                        // and OUs.
                        var msiFileName = $"SaaSGatewayDC_{agentVersion}.msi";
                        var msiFi = new FileInfo(context.Server.MapPath(Path.Combine(gatewayInstallerPath, msiFileName)));
                        if (!msiFi.Exists)
                        {
                            CreateInstallerFile(msiFi.FullName, agentVersion, "Windows", InstallerEdition.GatewayDCInstaller);
                        }

                        //// Create directory
                        if (!setUpFileDi.Exists)
                        {
                            setUpFileDi.Create();
                        }

                        // Refreshes the cached state after the possible Create.
                        setUpFileDi.Refresh();

                        //// Commandline arguments to setup the exe package
                        var configCmdArg = "BRADALIN_ACCESSKEY=" + clientAuthenticationKey.Encrypt() + " BRADALIN_SERVERBASE=" + clientRequestUrl;
                        // The OU is added in double quotes with embedded quotes doubled, e.g. a"b
                        // becomes BRADALIN_OU="a""b".
                        if (!ouValue.IsNullOrWhiteSpace())
                        {
                            configCmdArg += $" BRADALIN_OU=\"{ouValue.Replace("\"", "\"\"")}\"";
                        }

                        //// Build the self extracting setup.exe
                        BuildSelfExtractingSetup(msiFi.FullName, configCmdArg, setUpFileFi.FullName);

                        // Signing runs after the exe exists at its final name and while the lock
                        // is still held.
                        CodeSignSetupFile(setUpFileFi, context);
                    }
                }

                // Same path format as the early return above.
                return $"{gatewayInstallerPath}/{clientAuthenticationKey}/{setUpFileFi.Name}";
            }
            catch(Exception ex)
            {
                // Wraps every failure in the build, including signing errors, with the original as
                // the inner exception.
                throw new  GatewayDCInstallerHandlerSelfExtractorException(S._E("An error occurred while attempting to build gateway self extracting installer."), ex);
            }
        }
        /// <summary>
        /// Static and readonly, so one lock serialises builds for all tenants in the process.
        /// </summary>
        private static readonly object _selfExtractingSetupLock = new object();
    }

    /// <summary>
    /// Carries build failures from GetSelfExtractingSetup; every constructor passes through to the
    /// base, and the serialization constructor lets it be rebuilt from serialized data.
    /// </summary>
    [Serializable()]
    internal class GatewayDCInstallerHandlerSelfExtractorException : SaaS.Exceptions.ExceptionBase
    {
        public GatewayDCInstallerHandlerSelfExtractorException()
        {
        }

        public GatewayDCInstallerHandlerSelfExtractorException(SaaS.Shared.ExceptionMessage message) : base(message)
        {
        }

        public GatewayDCInstallerHandlerSelfExtractorException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public GatewayDCInstallerHandlerSelfExtractorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
