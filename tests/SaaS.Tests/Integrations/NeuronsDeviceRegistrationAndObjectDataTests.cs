/*
 * Tests two services of the web application outside its host. The device registration of
 * IPCMServiceController runs against a local HttpListener that plays the identity provider. The
 * OData service ObjectData runs inside a hand-built WCF operation and HTTP context. Hosted
 * installs the farm management, an HttpContext, an OperationContext carrying a Basic Authorization
 * header and the App.config configuration system, runs the call, then puts everything back in
 * finally. AdminKey supplies a session key in the Admin role, and database rows are changed
 * through raw SQL and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Internal;
using System.Data.Services;
using System.Data.Services.Providers;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>The Neurons device registration of IPCMService; the OData data service ObjectData behind its WCF host.</summary>
	public class NeuronsDeviceRegistrationAndObjectDataTests
	{
		/// <summary>
		/// RecId of the ClientRegistration row whose URL the registration test redirects and later
		/// restores.
		/// </summary>
		private const string RegistrationId = "38E0000000000000000000000000E001";

		/// <summary>
		/// ChannelFactory needs a service contract to create the channel that backs the
		/// OperationContext built in Hosted. The test makes no call through that channel.
		/// </summary>
		[ServiceContract]
		public interface IHost
		{
			[OperationContract]
			void Get();
		}

		/// <summary>
		/// Creates FarmServer by reflection, with true allowing a non-public constructor, and
		/// installs it as ManagementInstance's implementation. Hosted and AdminKey call this before
		/// any code that reads farm settings.
		/// </summary>
		private static void UseFarm()
		{
			// the start's farm management (Global.Application_Start)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
		}

		// what the WCF host hands ObjectData.svc: a request of the web application whose Authorization header is Basic user:secret,
		// with the application's configuration (here App.config; a request outside the host would read web.config's of no application)
		private static T Hosted<T>(string user, string secret, Func<ObjectData, T> call)
		{
			UseFarm();
			// ClientConfigurationSystem is internal, so it is created by reflection. It reads the
			// test process's App.config.
			var application = (IInternalConfigSystem)Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
			// The context targets the ObjectData.svc URL with an empty query string, and a
			// StringWriter absorbs any response output.
			HttpContext.Current = SystemWebContext.Create("http://localhost/ServiceAPI/ObjectData.svc", "", new StringWriter());
			// The message has no body; only its HttpRequestMessageProperty is read.
			var message = Message.CreateMessage(MessageVersion.None, "GET");
			var request = new HttpRequestMessageProperty();
			// The header is "Basic " followed by the Base64 of "user:secret" in UTF-8. For
			// example, user SessionKey with key K sends the Base64 of "SessionKey:K".
			request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + secret));
			message.Properties[HttpRequestMessageProperty.Name] = request;
			// Port 1 only gives the endpoint a well-formed address for building the channel.
			var operation = new OperationContext((IContextChannel)new ChannelFactory<IHost>(new CustomBinding(new HttpTransportBindingElement()), new EndpointAddress("http://127.0.0.1:1/")).CreateChannel());
			// IncomingMessage has no public setter, so reflection sets it. This lets ObjectData
			// find the header through OperationContext.Current.
			typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(operation, message);
			OperationContext.Current = operation;
			var change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
			// ChangeConfigurationSystem installs the App.config system and returns the one it
			// replaced, which is kept in web for the restore.
			object web = change.Invoke(null, new object[] { application });
			try
			{
				return call(new ObjectData());
			}
			finally
			{
				// The restore runs even when call throws, so later tests never see this request's
				// configuration, operation or HTTP context.
				change.Invoke(null, new[] { web });
				OperationContext.Current = null;
				HttpContext.Current = null;
			}
		}

		/// <summary>
		/// Runs one SQL text on the session's connection and returns the first column of the first
		/// row as a string. For updates, or a null value, Convert.ToString yields an empty string.
		/// </summary>
		private static string Scalar(ISessionContext session, string sql)
		{
			using (var connection = new Connection(session))
			using (var command = connection.CreateCommand())
			{
				command.CommandText = sql;
				connection.Open();
				return Convert.ToString(command.ExecuteScalar());
			}
		}

		[Fact]
		public void ADeviceRegistrationKeepsTheDeviceCodeThatTheIdentityProviderGave()
		{
			var session = AdminSession.Admin();
			var listener = new HttpListener();
			// Next's upper bound is exclusive, so the port lies between 30000 and 39999.
			string prefix = "http://127.0.0.1:" + new Random().Next(30000, 40000) + "/NeuronsTest/";
			listener.Prefixes.Add(prefix);
			listener.Start();
			// The task answers a single request. It reads client_id from the form body; for a path
			// ending in /connect/deviceauthorization it echoes that id as "dc-" and "UC-" codes
			// with a verification URI under the prefix. Any other path gets an error JSON. With
			// client_id ism-onprem, the device code is dc-ism-onprem.
			var server = Task.Run(() =>
			{
				var context = listener.GetContext();
				string clientId = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())["client_id"];
				string answer = context.Request.Url.AbsolutePath.EndsWith("/connect/deviceauthorization")
					? "{\"device_code\":\"dc-" + clientId + "\",\"user_code\":\"UC-" + clientId + "\",\"verification_uri\":\"" + prefix + "device\",\"expires_in\":600}" : "{\"error\":\"invalid_request\"}";
				byte[] bytes = Encoding.UTF8.GetBytes(answer);
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			});
			// The current URL is saved so that finally can write it back.
			string before = Scalar(session, "select ClientRegistrationUrl from ClientRegistration where RecId = '" + RegistrationId + "'");
			// Only the token URL is stored, yet the fake server answers a path ending in
			// /connect/deviceauthorization under the same prefix.
			Scalar(session, "update ClientRegistration set ClientRegistrationUrl = '" + prefix + "connect/token' where RecId = '" + RegistrationId + "'");
			try
			{
				// The expected values show that the controller sends client_id ism-onprem and
				// saves the device code, user code and verification URL on the row.
				var answer = new IPCMServiceController(session).RegisterDeviceforToken(null, session);
				Assert.Equal("dc-ism-onprem", answer.device_code);
				Assert.Equal("dc-ism-onprem|UC-ism-onprem|" + prefix + "device",
					Scalar(session, "select DeviceCode || '|' || UserCode || '|' || VerificationUrl from ClientRegistration where RecId = '" + RegistrationId + "'"));
			}
			finally
			{
				// Restores the URL and clears the three stored fields. Stopping the listener also
				// ends a GetContext that is still waiting.
				Scalar(session, "update ClientRegistration set ClientRegistrationUrl = '" + before + "', DeviceCode = null, UserCode = null, VerificationUrl = null where RecId = '" + RegistrationId + "'");
				listener.Stop();
			}
			Assert.True(server.IsCompleted);
		}

		// a session key in the role Admin, as IPCMService's AuthenticateUser and SetRoleForUserSession answer it
		private static string AdminKey()
		{
			UseFarm();
			// Signs in through the configuration service's instance, then SetRoleForUserSession
			// returns the key that ObjectData accepts as an Admin session.
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			return new IPCMServiceController(AdminSession.Admin()).SetRoleForUserSession(key, "localhost", "Admin");
		}

		[Fact]
		public void ObjectDataRefusesARequestWithoutAValidSession()
		{
			// SessionKey with a key that names no session yields 401. A valid key under the
			// unknown scheme Token yields the mechanism message, so both the scheme and the
			// session are checked.
			var noSession = Assert.Throws<DataServiceException>(() => Hosted("SessionKey", "localhost#NOSUCHSESSION#1", service => service.GetService(typeof(IDataServiceMetadataProvider))));
			Assert.Equal(401, noSession.StatusCode);
			var unknown = Assert.Throws<DataServiceException>(() => Hosted("Token", AdminKey(), service => service.GetService(typeof(IDataServiceMetadataProvider))));
			Assert.Equal("Unrecognized authorization mechanism", unknown.Message);
		}

		[Fact]
		public void ObjectDataReadsTheRecordsOfABusinessObject()
		{
			string key = AdminKey();
			// Eight hex characters tag both subjects. The query can then pick out this test's
			// incidents, and the cleanup can delete only those.
			string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
			var controller = new IPCMServiceController(AdminSession.Admin());
			foreach (var subject in new[] { "Badge reader offline " + mark, "VPN drops " + mark })
			{
				controller.CreateObject(key, "localhost", new ObjectCommandData
				{
					ObjectType = "Incident#",
					Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = subject }, new ObjectCommandDataFieldValue { Name = "Status", Value = "Logged" } }
				});
			}

			var subjects = Hosted("SessionKey", key, service =>
			{
				// Mono's System.Data.Services can't build the tenant's metadata (ResourceType.AddProperty, GetPrimitiveResourceType and the
				// CanReflectOnInstanceType setter throw NotImplementedException), so what CreateMetadataProvider keeps in the cache holds the entity set alone
				var kept = new ObjectDSPMetadataProvider(service);
				// The provider is inserted into the cache under the tenant key localhost before
				// GetService runs, so ObjectData picks it up. It is deleted in finally so that
				// other callers build their own.
				var incident = new ResourceType(typeof(IObjectDSPResource), ResourceTypeKind.EntityType, null, ObjectData.StaticContainerNamespace, "Incident", false);
				kept.AddResourceType(incident);
				kept.AddResourceSet(new ResourceSet("Incident", incident));
				HEAT.Cache.HeatCacheController.Cache.Insert("localhost", kept);
				try
				{
					var metadata = (IDataServiceMetadataProvider)service.GetService(typeof(IDataServiceMetadataProvider));
					Assert.True(metadata.TryResolveResourceSet("Incident", out ResourceSet incidents));
					var query = (IDataServiceQueryProvider)service.GetService(typeof(IDataServiceQueryProvider));
					// The query root is enumerated in memory, skipping null subjects, keeping only
					// those that end in mark and sorting them. The result therefore does not
					// depend on row order.
					return query.GetQueryRootForResourceSet(incidents).Cast<IObjectDSPResource>().AsEnumerable()
						.Select(r => (string)r.GetValue("Subject")).Where(s => s != null && s.EndsWith(mark)).OrderBy(s => s).ToList();
				}
				finally
				{
					HEAT.Cache.HeatCacheController.Cache.Delete("localhost");
				}
			});
			// The rows are deleted before the assertion, so they go even when the comparison
			// fails.
			Scalar(AdminSession.Admin(), "delete from Incident where Subject like '%" + mark + "'");
			Assert.Equal(new[] { "Badge reader offline " + mark, "VPN drops " + mark }, subjects);
		}
	}
}
