// Stands in for the product's queued action handler, an outside host service (contract
// SaaS.WebUI.Services.IQueuedActionHandler) that resolves the locations of the devices in an IP range by commanding the
// machines there; it is not part of this program. The program's QueuedActionHandlerClient reaches it at the address of
// web.config's client endpoint for that contract (basicHttpBinding, SOAP 1.1). This module, named in web.config, answers
// the requests under /QueuedActionHandlerStandIn/: it takes the one-way ResolveDeviceLocations message, writes its IP
// range and device subnet to the application log and answers 202 Accepted, as a one-way WCF operation does; it commands
// no machine.
using System;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using ServiceManager.Logging;

namespace QueuedActionHandlerStandIn
{
	public class QueuedActionHandlerModule : IHttpModule
	{
		public const string PathPrefix = "/QueuedActionHandlerStandIn/";
		private static readonly LogAccess Logger = new LogAccess();

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					ProcessRequest(context);
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void ProcessRequest(HttpContext context)
		{
			XElement operation = null;
			try
			{
				operation = XDocument.Load(context.Request.InputStream).Root
					.Elements().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault();
			}
			catch (System.Xml.XmlException)
			{
			}
			if (operation == null || operation.Name.LocalName != "ResolveDeviceLocations")
			{
				context.Response.StatusCode = 400;
				context.Response.Write("Expected a SOAP message of the operation ResolveDeviceLocations");
				return;
			}

			Func<string, string> value = name => operation.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
			Logger.LogInfo(SubSystemID.SERVICE, new LoggingContext(), string.Format(
				"Queued action handler stand-in: ResolveDeviceLocations ipStart={0} ipEnd={1} deviceSubnetRecId={2}",
				value("ipStart"), value("ipEnd"), value("deviceSubnetRecId")));
			context.Response.StatusCode = 202;
		}
	}
}
