using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// Gives the .svc services what .NET Framework's WCF gives them under aspNetCompatibilityEnabled, where Mono's doesn't
	/// (web.config, the nameless service behaviour):
	/// HttpContext.Current during the call: Mono's SvcHttpHandler runs the operation on a pool thread without it and keeps
	/// the request's HttpContext in the RequestContext (HttpRequestContext.Context, an AspNetHttpContextInfo, its Source);
	/// [WebGet]/[WebInvoke] on the service class: Mono's operation selector reads them, its web formatter only those of the
	/// contract's method, so the operation's method becomes the class's one;
	/// a failed REST call answers 500 with the message (a WebFaultException its status, empty): Mono writes a SOAP fault on
	/// MessageVersion.None, which throws on its pool thread and ends the server;
	/// query variables bound as .NET binds them: Mono's UriTemplate.Match cuts a value with '=' or '&amp;' (WcfQueryFormatter).
	/// </summary>
	public class WcfHttpContextBehavior : BehaviorExtensionElement, IServiceBehavior, ICallContextInitializer, IErrorHandler
	{
		public override Type BehaviorType => typeof(WcfHttpContextBehavior);

		protected override object CreateBehavior() => new WcfHttpContextBehavior();

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (var endpoint in serviceDescription.Endpoints)
			{
				foreach (var operation in endpoint.Contract.Operations)
				{
					var contractMethod = operation.SyncMethod;
					if (contractMethod == null || !contractMethod.DeclaringType.IsInterface || !contractMethod.DeclaringType.IsAssignableFrom(serviceDescription.ServiceType) || IsWeb(contractMethod))
						continue;
					var map = serviceDescription.ServiceType.GetInterfaceMap(contractMethod.DeclaringType);
					var serviceMethod = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, contractMethod)];
					if (IsWeb(serviceMethod))
						operation.SyncMethod = serviceMethod;
				}
			}
		}

		private static bool IsWeb(System.Reflection.MethodInfo method)
		{
			return method.IsDefined(typeof(WebGetAttribute), false) || method.IsDefined(typeof(WebInvokeAttribute), false);
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			// Mono opens the metadata (httpGet) endpoint on a WSHttpBinding whose TransactionChannelListener.OnOpen leaves a
			// TransactionScope over a CommittableTransaction on the pool thread that opened the host; every connection later
			// opened on that thread would enlist in it (a transaction begun at Open, so StartTransaction fails)
			serviceHostBase.Opened += (sender, e) => System.Transactions.Transaction.Current = null;
			foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
			{
				channelDispatcher.ErrorHandlers.Add(this);
				// the query variables bound as .NET binds them (WcfQueryFormatter); the web formatters are set once all behaviours ran
				channelDispatcher.Opening += (sender, e) =>
				{
					foreach (var endpointDispatcher in ((ChannelDispatcher)sender).Endpoints)
					{
						// an operation chosen as .NET chooses it (WcfOperationSelector); the web selector too is set once all behaviours ran
						var contract = serviceDescription.Endpoints.FirstOrDefault(x => x.Contract.Name == endpointDispatcher.ContractName)?.Contract;
						if (contract != null && endpointDispatcher.DispatchRuntime.OperationSelector != null)
							endpointDispatcher.DispatchRuntime.OperationSelector = new WcfOperationSelector(endpointDispatcher.DispatchRuntime.OperationSelector, contract.Operations);
						foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
						{
							var method = contract?.Operations.Find(operation.Name)?.SyncMethod;
							if (method != null && operation.Formatter != null)
								operation.Formatter = new WcfQueryFormatter(operation.Formatter, method.GetParameters());
						}
					}
				};
				foreach (var endpointDispatcher in channelDispatcher.Endpoints)
				{
					foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
						operation.CallContextInitializers.Add(this);
				}
			}
		}

		public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
		{
			var previous = HttpContext.Current;
			var requestContext = OperationContext.Current?.RequestContext;
			var contextInfo = requestContext?.GetType().GetProperty("Context")?.GetValue(requestContext);
			var httpContext = contextInfo?.GetType().GetProperty("Source")?.GetValue(contextInfo) as HttpContext;
			if (httpContext != null)
				HttpContext.Current = httpContext;
			return previous;
		}

		public void AfterInvoke(object correlationState)
		{
			HttpContext.Current = (HttpContext)correlationState;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			if (fault != null || (version != null && version.Envelope != EnvelopeVersion.None))
				return;
			// a WebFaultException answers its status with an empty body, as .NET's WebHttpBehavior answers it
			var webFault = error as WebFaultException;
			fault = Message.CreateMessage(MessageVersion.None, "", (object)error.Message);
			fault.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = webFault?.StatusCode ?? HttpStatusCode.InternalServerError, SuppressEntityBody = webFault != null });
		}

		// Mono calls no AfterInvoke when the operation throws
		public bool HandleError(Exception error)
		{
			HttpContext.Current = null;
			return false;
		}
	}
}
