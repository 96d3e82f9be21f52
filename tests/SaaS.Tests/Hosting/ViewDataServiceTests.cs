/*
 * Calls the mobile services SessionManagement and ViewData directly, each call running with a
 * fresh HttpContext.Current, as it would inside the WCF host. Sessions come from LoginWithInvoke
 * followed by SetRoleWithInvoke, and the resulting key is passed in request bodies or as the
 * SidCookie cookie. Faults are turned into HTTP responses by WcfHttpContextBehavior.ProvideFault,
 * and push registrations are read straight from their table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.ServiceModel.Channels;
using System.Web;
using DataLayer;
using SaaS.Mobile.Model.ServiceProxies;
using SaaS.Tests.Session;
using SaaS.WebUI;
using SaaS.WebUI.ServiceAPI;
using Xunit;

namespace SaaS.Tests.Hosting
{
	/// <summary>
	/// The mobile data API ViewData.svc as Mono's WCF calls it with WcfHttpContextBehavior: the request's HttpContext is
	/// HttpContext.Current for the call.
	/// </summary>
	public class ViewDataServiceTests
	{
		/// <summary>
		/// Running WcfServiceTests' static constructor first makes this class's tests independent
		/// of the order in which xUnit runs the classes.
		/// </summary>
		static ViewDataServiceTests()
		{
			RuntimeHelpers.RunClassConstructor(typeof(WcfServiceTests).TypeHandle); // the start's farm management and a first sign-in
		}

		// a call with a request as WcfHttpContextBehavior makes it current; a mobile app without the cookie names its session in the body
		private static T Call<T>(Func<T> call)
		{
			// Raises the command timeout for the current thread before each call.
			Command.SetThreadLevelCommandTimeout(60);
			HttpContext.Current = SystemWebContext.Create("http://localhost/ServiceAPI/ViewData.svc", "", new StringWriter());
			try
			{
				return call();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void AMobileDeviceRegistersItsPushTokenOnTheSignedInEmployeeAndUnregistersIt()
		{
			var service = new SessionManagement();
			var login = Call(() => service.LoginWithInvoke(new LoginRequest { Username = "Admin", Password = "Admin#1234", TenantID = "localhost" }));
			// SetRole answers a new session cookie, and it is that key which later calls send.
			string key = Call(() => service.SetRoleWithInvoke(new RoleRequest { SessionCookie = login.SessionCookie, Role = "Admin" })).SessionCookie;
			string device = "device-" + Guid.NewGuid().ToString("N"), token = "token-" + device;
			var viewData = new ViewData();

			// The device id is unique per run, so the token identifies only this test's
			// registration.
			Call(() => viewData.RegisterForPushNotification(new MobileDeviceInformation { DeviceId = device, DeviceNotificationToken = token, SessionToken = key }));
			var registered = Registrations();
			Call(() => viewData.UnregisterPushNotificationsJson(new MobileDeviceUnregister { DeviceId = device, SessionToken = key }));

			// The registration is stored against the employee of the session's user, as an
			// (employee, token) pair.
			Assert.Contains(("9E0E23752DDDD4A29C087F402AB51E48", token), registered); // the seeded Admin employee
			Assert.DoesNotContain(Registrations(), r => r.Token == token);
		}

		// .NET's WebFaultException, which Mono lacks (stubs/SystemServiceModelWeb), answers its status with an empty body;
		// without a session cookie, or with a session the farm doesn't know (TokenNotFound), the session has expired
		[Fact]
		public void ACallWithoutASessionOrWithAnUnknownOneAnswersTheSessionExpiredStatusWithAnEmptyBody()
		{
			// GetWorkspaces is called with no cookie on the request at all.
			var noCookie = Answer(() => new ViewData().GetWorkspaces("Admin"));
			// The key is well formed but names no session the farm knows.
			var unknown = Answer(() => new ViewData().Logout("localhost#AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA#3"));

			Assert.Equal((HttpStatusCode)551, noCookie.StatusCode);
			// Besides the status, the fault's response must suppress the entity body.
			Assert.True(noCookie.SuppressEntityBody);
			Assert.Equal((HttpStatusCode)551, unknown.StatusCode);
		}

		// a link field as the designer saves it (OwnerLink to Profile#Employee); the typed text picks the employees whose name starts with it
		[Fact]
		public void ALinkFieldsDataAreTheLinkedEmployeesStartingWithTheTypedText()
		{
			var admin = SaaS.Tests.Admin.AdminSession.Admin();
			string name = "Lnk" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Builds the designer's definition of a new object with the fields Name, OwnerLink and
			// OwnerLink_RecID, and then links OwnerLink to employees.
			var table = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>(SaaS.Tests.Admin.AdminJobTests.NewObjectDefinition(name, admin, "Name", "OwnerLink", "OwnerLink_RecID"));
			table.Fields["OwnerLink"].Link = new MetaDataDefinition.Revisions.R1.LinkMetaData { LinkTableRef = "Profile#Employee", LinkIdFieldRef = "OwnerLink_RecID" };
			// The business object must exist before its link field can be queried.
			Assert.True(SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.CreateBusinessObject(admin, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			using (var transaction = new ObjectTransaction(admin))
			{
				var errors = new SaveResponseErrors();
				foreach (string last in new[] { "Berg", "Moss" })
					transaction.AddInsert(true, "Profile#Employee", DataModel.GetNewRecordId(), new Dictionary<string, object> { ["LoginID"] = name + last, ["DisplayName"] = name + " " + last }, errors);
				transaction.ExecuteAndCommit(errors, new ExecuteAction());
			}
			var login = Call(() => new SessionManagement().LoginWithInvoke(new LoginRequest { Username = "Admin", Password = "Admin#1234", TenantID = "localhost" }));
			string key = Call(() => new SessionManagement().SetRoleWithInvoke(new RoleRequest { SessionCookie = login.SessionCookie, Role = "Admin" })).SessionCookie;
			// Each lookup sets the cookie on the current request inside Call, because Call creates
			// a new context every time.
			Func<string, string, List<string>> names = (field, text) => Call(() =>
			{
				SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current).Request.Headers["Cookie"] = "SidCookie=" + key; // the request's session cookie
				// "(newcli1)" is passed as the record id. The display name comes from column 1 of
				// the single returned table.
				var rows = new ViewData().GetLinkFieldData(name + "#", "(newcli1)", field, text, "DisplayName", "Profile.Grid", 0).Data.Tables;
				// Null Tables is read as no matches.
				return rows == null ? new List<string>() : rows.Single().Data.Select(r => (string)r[1]).ToList();
			});
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// The lambda above runs only inside the try, so the web root is already set when the
			// cookie is read.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src")); // web.config's cookie settings
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			try
			{
				Assert.Equal(new[] { name + " Berg", name + " Moss" }, names("OwnerLink", name));
				// Text "<prefix> M" matches only the display name "<prefix> Moss".
				Assert.Equal(new[] { name + " Moss" }, names("OwnerLink", name + " M"));
				Assert.Empty(names("OwnerLink", "Zz" + name));
				// Asking for a field without a link throws an ArgumentException naming the field.
				Assert.Contains("'Name' is not a link field", Assert.ThrowsAny<ArgumentException>(() => names("Name", "")).Message);
			}
			finally
			{
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		// a workspace's record whose child panel has no related record (MobileDataProvider's empty relationship) is sent as a recordset
		[Fact]
		public void ARecordWithAnEmptyRelationshipIsSentAsARecordsetOfThatRecord()
		{
			var incident = new SaaS.Mobile.Model.Models.BusinessObject
			{
				RecId = "50B079B08A39BD7FF7F964E9E32FAFF3", TableRef = "Incident#",
				Fields = new[] { new SaaS.Mobile.Model.Models.Field { Name = "Subject", Value = "Printer on floor 2 does not print" } },
				Relationships = new[] { new SaaS.Mobile.Model.Models.Relationship { Name = "IncidentContainsJournal.Journal#", BusinessObjects = new SaaS.Mobile.Model.Models.BusinessObject[0] } }
			};

			// A round trip through the recordset must keep the record even though its only
			// relationship has no objects.
			var sent = BusinessObjectRecordset.Create(new List<SaaS.Mobile.Model.Models.BusinessObject> { incident }).ToBusinessObjects().Single();

			Assert.Equal(incident.RecId, sent.RecId);
			Assert.Equal("Printer on floor 2 does not print", sent.GetValue("Subject"));
		}

		/// <summary>
		/// The call must fail with a FaultException. ProvideFault then turns it into a response
		/// message, and that message's HTTP response property is returned.
		/// </summary>
		private static HttpResponseMessageProperty Answer(Func<object> call)
		{
			var fault = Assert.ThrowsAny<System.ServiceModel.FaultException>(() => Call(call));
			Message message = null;
			new WcfHttpContextBehavior().ProvideFault(fault, MessageVersion.None, ref message);
			return (HttpResponseMessageProperty)message.Properties[HttpResponseMessageProperty.Name];
		}

		/// <summary>
		/// Reads every mobile device registration of the tenant as (employee link, token) pairs,
		/// with a null token where none is stored.
		/// </summary>
		private static List<(string Employee, string Token)> Registrations()
		{
			using (var connection = new Connection(TenantData.Tenant()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("dallelix_MobileDeviceRegistration");
				query.AddFields("dallelix_EmpLink", "dallelix_NotificationToken");
				return query.Select(r => (r.tf["dallelix_EmpLink"].GetString(), r.tf["dallelix_NotificationToken"].IsNull() ? null : r.tf["dallelix_NotificationToken"].GetString())).ToList();
			}
		}
	}
}
