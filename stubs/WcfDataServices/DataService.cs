// Stands in for WCF Data Services' service side (System.Data.Services): DataService<T>, its configuration, exception and WCF host factory.
using System.Collections.Generic;
using System.Data.Services.Common;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace System.Data.Services
{
	[Flags]
	public enum EntitySetRights { None = 0, ReadSingle = 1, ReadMultiple = 2, AllRead = 3, WriteAppend = 4, WriteReplace = 8, WriteDelete = 16, WriteMerge = 32, AllWrite = 60, All = 63 }

	[Flags]
	public enum ServiceOperationRights { None = 0, ReadSingle = 1, ReadMultiple = 2, AllRead = 3, All = 3, OverrideEntitySetRights = 4 }

	[Serializable]
	public sealed class DataServiceException : InvalidOperationException
	{
		public DataServiceException() : this(500, "An error occurred while processing this request.") { }
		public DataServiceException(string message) : this(500, message) { }
		public DataServiceException(string message, Exception innerException) : this(500, null, message, null, innerException) { }
		public DataServiceException(int statusCode, string message) : this(statusCode, null, message, null, null) { }

		public DataServiceException(int statusCode, string errorCode, string message, string messageXmlLang, Exception innerException) : base(message, innerException)
		{
			StatusCode = statusCode;
			ErrorCode = errorCode ?? string.Empty;
			MessageLanguage = messageXmlLang ?? "en-US";
		}

		public int StatusCode { get; }
		public string ErrorCode { get; }
		public string MessageLanguage { get; }
	}

	public sealed class DataServiceBehavior
	{
		/// <summary>
		/// Setting AcceptCountRequests or AcceptProjectionRequests to false changes nothing in this
		/// stub, unlike the library, which then refuses $count or $select requests;
		/// MaxProtocolVersion likewise limits nothing here.
		/// </summary>
		public bool AcceptCountRequests { get; set; }
		public bool AcceptProjectionRequests { get; set; }
		public DataServiceProtocolVersion MaxProtocolVersion { get; set; }
	}

	public sealed class DataServiceConfiguration
	{
		internal readonly Dictionary<string, EntitySetRights> EntitySetRights = new Dictionary<string, EntitySetRights>();
		internal readonly Dictionary<string, ServiceOperationRights> ServiceOperationRights = new Dictionary<string, ServiceOperationRights>();

		internal DataServiceConfiguration()
		{
		}

		public bool UseVerboseErrors { get; set; }
		public DataServiceBehavior DataServiceBehavior { get; } = new DataServiceBehavior();

		public void SetEntitySetAccessRule(string name, EntitySetRights rights) => EntitySetRights[name] = rights;

		public void SetServiceOperationAccessRule(string name, ServiceOperationRights rights) => ServiceOperationRights[name] = rights;

		internal bool Allows(string name, EntitySetRights wanted)
			=> ((EntitySetRights.TryGetValue(name, out var rights) || EntitySetRights.TryGetValue("*", out rights) ? rights : Services.EntitySetRights.None) & wanted) == wanted;

		internal bool Allows(string name, ServiceOperationRights wanted)
			=> ((ServiceOperationRights.TryGetValue(name, out var rights) || ServiceOperationRights.TryGetValue("*", out rights) ? rights : Services.ServiceOperationRights.None) & wanted) != 0;
	}

	/// <summary>The one WCF operation of a data service: every method and path under the .svc.</summary>
	[ServiceContract]
	public interface IRequestHandler
	{
		[OperationContract]
		[WebInvoke(UriTemplate = "*", Method = "*")]
		Stream ProcessRequestForMessage(Stream messageBody);
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class DataService<T> : IRequestHandler
	{
		protected T CurrentDataSource { get; private set; }

		protected virtual T CreateDataSource() => (T)Activator.CreateInstance(typeof(T));

		public Stream ProcessRequestForMessage(Stream messageBody)
		{
			CurrentDataSource = CreateDataSource();
			return DataServiceRequest.Process(this, CurrentDataSource, messageBody);
		}
	}

	public class DataServiceHost : WebServiceHost
	{
		public DataServiceHost(Type serviceType, Uri[] baseAddresses) : base(serviceType, baseAddresses)
		{
			// every body reaches the operation as a stream, whatever its content type
			AddServiceEndpoint(typeof(IRequestHandler), new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper() }, "");
		}

		private class RawContentTypeMapper : WebContentTypeMapper
		{
			public override WebContentFormat GetMessageFormatForContentType(string contentType) => WebContentFormat.Raw;
		}
	}

	public class DataServiceHostFactory : ServiceHostFactory
	{
		// the service named in the .svc, as Mono's handler hands it (by name)
		public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
			=> CreateServiceHost(System.Web.Compilation.BuildManager.GetType(constructorString, true), baseAddresses);

		// Mono's .svc handler keeps the factory it loaded for the next services: those that are no data service get the default host
		protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
			=> typeof(IRequestHandler).IsAssignableFrom(serviceType) ? new DataServiceHost(serviceType, baseAddresses) : base.CreateServiceHost(serviceType, baseAddresses);
	}
}
