/*
 * Serves a Windows gateway setup executable with the tenant's access key, server base URL and
 * optional default OU built in as installer properties. ProcessRequest collects the base address,
 * key, gateway installer folder and latest agent version from InstallerHandlerBase, then streams
 * the file whose virtual path GetSelfExtractingSetup returns. That method reuses an existing
 * executable named by version, OU and tenant. Otherwise, under a static lock, it builds one from a
 * version-named gateway MSI and signs it. Errors reach the user as HTML with an error code.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using DataLayer;
using DataLayer.Extensions;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.handlers
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	public class GatewayInstallerHandler : InstallerHandlerBase
	{
		#region Overrides of InstallerHandlerBase

		/// <summary>
		/// Download the Gateway installer that includes SaaS Access Key and Base URL built in.
		/// </summary>
		/// <param name="context"></param>
		public override void ProcessRequest(HttpContext context)
		{
			// Unlike the client handler, the session context here comes from HttpContext.Current
			// rather than the context argument. It feeds the tenant id and all log entries.
			var sessionContextForLogging = new SessionContext(ContextConverter.Convert(HttpContext.Current));
			var logAccess = new LogAccess();
			try
			{
				var clientRequestBaseAddress = GetClientRequestBaseAddress(sessionContextForLogging);
				var clientAuthenticationKey = GetClientAuthenticationKey(sessionContextForLogging);
				var gatewayInstallerPath = GetInstallerPath(InstallerEdition.GatewayInstaller.ToString());
				var agentVersion = this.GetLatestClientAgentVersion(sessionContextForLogging, "Windows");

				var selfExtractingSetupFile = this.GetSelfExtractingSetup(sessionContextForLogging.ApplicationID(), clientAuthenticationKey, clientRequestBaseAddress, gatewayInstallerPath,
					agentVersion, context);

				// A non-empty inherited _error means the request failed without an exception. The
				// user gets an HTML message and the wrapper-files error code instead of the
				// download.
				if (!string.IsNullOrEmpty(_error))
				{
					var message = "Gateway installer download failed: " + _error + ".";

					logAccess.LogError("GatewayInstallerHandlerProcessRequest", SubSystemId, LoggingContext.FromSessionContext(sessionContextForLogging), message);
					context.Response.ContentType = "text/html";
					context.Response.Write(string.Format("{0}<br/>Error code: {1}", HttpUtility.HtmlEncode(message), ErrorCode.GatewayInstallerHandlerSelfExtractWrapperFilesMissingError));
					return;
				}

				context.Response.ContentType = "application/octet-stream";
				context.Response.Headers.Add("Accept-Ranges", "bytes");
				// The download name is taken after the last '/' of the returned virtual path, so
				// only the executable's own name is sent.
				context.Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + selfExtractingSetupFile.Substring(selfExtractingSetupFile.LastIndexOf('/') + 1) + "\"");
				context.Response.WriteFile(selfExtractingSetupFile);
			}
			catch (Exception ex)
			{
				// Catches the GatewayInstallerHandlerSelfExtractorException wrapper too. Nested
				// messages and the error code are HTML-encoded before being written.
				logAccess.LogFatal(SubSystemId, LoggingContext.FromSessionContext(sessionContextForLogging), ex);
				context.Response.ContentType = "text/html";
				context.Response.Write("Gateway installer download failed: " + HttpUtility.HtmlEncode(ex.GetNestedMessages()) + "<br/>Error code: " + HttpUtility.HtmlEncode(ex.GetErrorCode()));
			}
		}

		/// <summary>
		/// This lock is static and belongs only to this handler type, so gateway builds wait on
		/// each other but not on client installer builds.
		/// </summary>
		private static readonly object _selfExtractingSetupLock = new object();

		/// <summary>
		/// Returns "gatewayInstallerPath/key/fileName". If the executable is missing, it first
		/// creates the key folder, the MSI if needed, the executable, and the signature.
		/// </summary>
		private string GetSelfExtractingSetup(string tenantId, string clientAuthenticationKey, string clientRequestUrl, string gatewayInstallerPath, string agentVersion, HttpContext context)
		{
			try
			{
				var directory = new DirectoryInfo(context.Server.MapPath(Path.Combine(gatewayInstallerPath, clientAuthenticationKey)));
				var clientCfg_Default_OU = context.Request.QueryString.Get("CLNTCFGDEFOU");

				var invalidFileNameChars = new string(Path.GetInvalidFileNameChars());
				// Every invalid file name character is escaped into one character class, so each
				// occurrence becomes "_".
				var regex = new Regex(string.Format("[{0}]", Regex.Escape(invalidFileNameChars)));
				tenantId = regex.Replace(tenantId, "_");

				// {2} (the OU part) comes before {1} (the tenant). For example, version "7.1",
				// tenant "Acme" and OU "HQ Unit" give "GatewaySetup_7.1_HQ_Unit(Acme).exe", and no
				// OU gives "GatewaySetup_7.1(Acme).exe".
				var file = new FileInfo(Path.Combine(directory.FullName, string.Format("GatewaySetup_{0}{2}({1}).exe", agentVersion, tenantId, clientCfg_Default_OU.IsNullOrWhiteSpace() ? string.Empty : "_" + regex.Replace(clientCfg_Default_OU.Replace(' ', '_'), "_"))));

				// The fast path reads the disk without locking, so a request for an already built
				// setup never blocks.
				if (file.Exists)
				{
					return string.Format("{0}/{1}/{2}", gatewayInstallerPath, clientAuthenticationKey, file.Name);
				}

				lock (_selfExtractingSetupLock)
				{
					// Refreshing after the lock is taken sees a file that a concurrent request
					// finished while this one waited, and so avoids a second build.
					file.Refresh();
					if (!file.Exists)
					{
						var installerFileName = string.Format("SaaSGateway_{0}.msi", agentVersion);
						var installerFile = new FileInfo(context.Server.MapPath(Path.Combine(gatewayInstallerPath, installerFileName)));
						// The gateway MSI depends only on the agent version, so one copy serves
						// every key folder.
						if (!installerFile.Exists)
						{
							CreateInstallerFile(installerFile.FullName, agentVersion, "Windows", InstallerEdition.GatewayInstaller);
						}

						if (!directory.Exists)
						{
							directory.Create();
						}
						directory.Refresh();

						// Encrypt the Access Key to include it in .msi
						var data = "BRADALIN_ACCESSKEY=" + clientAuthenticationKey.Encrypt() + " BRADALIN_SERVERBASE=" + clientRequestUrl;
						// For example, the data becomes the encrypted access key property, the
						// server base property set to the URL, and the OU property set to "HQ
						// Unit". Quotes are removed from the OU first so it stays one quoted
						// value.
						if (!clientCfg_Default_OU.IsNullOrWhiteSpace())
						// Wrapping the default OU in quotes, so it does not interfere with the other parameters being passed
							data = data + " BRADALIN_OU=\"" + clientCfg_Default_OU.Replace("\"", string.Empty) + "\"";
						// Produces the executable at file.FullName from the shared MSI plus this
						// key-specific data.
						BuildSelfExtractingSetup(installerFile.FullName, data, file.FullName);

						// Signing happens while the lock is still held, after the executable has
						// been written.
						CodeSignSetupFile(file, context);
					}
				}

				return string.Format("{0}/{1}/{2}", gatewayInstallerPath, clientAuthenticationKey, file.Name);
			}
			catch (Exception ex)
			{
				// Any failure, including one from signing or MSI creation, is rethrown wrapped,
				// with the original kept as the inner exception.
				throw new GatewayInstallerHandlerSelfExtractorException(S._E("An error occurred while attempting to build gateway installer setup wrapper."), ex);
			}
		}

		#endregion
	}

	#region Exceptions

	/// <summary>
	/// Provides the usual four constructors, including the one needed to deserialize a
	/// [Serializable] exception.
	/// </summary>
	[Serializable]
	internal class GatewayInstallerHandlerSelfExtractorException : ExceptionBase
	{
		public GatewayInstallerHandlerSelfExtractorException()
		{
		}

		public GatewayInstallerHandlerSelfExtractorException(ExceptionMessage message) : base(message)
		{
		}

		public GatewayInstallerHandlerSelfExtractorException(ExceptionMessage message, Exception innerException) : base(message, innerException)
		{
		}

		public GatewayInstallerHandlerSelfExtractorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	#endregion
}
