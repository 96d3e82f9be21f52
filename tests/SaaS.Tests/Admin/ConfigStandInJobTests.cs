/*
 * Checks what the configuration service keeps for the tenant when admin features drive it: module
 * enabling and disabling, the company contact, report provisioning by metadata patch, the staging
 * tenant record, and the remote control licence upload. Most tests reach the service through
 * ServiceFactory, but the staging test constructs its own configuration instance and hands it to
 * the staging creator. Web handlers run on an HttpContext built over FileUpload, a worker request
 * carrying a multipart body. The module test puts the tenant's module state back in a finally
 * block.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CentralConfig.Contract;
using DataLayer;
using MetaDataDefinition;
using DataLayer.Modularization;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.Controllers.ApplicationSetup;
using ServiceManager.Service.Common;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using Xunit;

namespace SaaS.Tests.Admin
{
	// what the configuration service keeps for the tenant: its modules, contact, report provisioning and staging record
	public class ConfigStandInJobTests
	{
		/// <summary>
		/// A minimal report definition with one data source reference and one query. The
		/// provisioning test compares the tenant's copy with this exact string.
		/// </summary>
		private const string Rdl =
			"<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition\"><Description>Problems by status</Description>" +
			"<DataSources><DataSource Name=\"DataSource\"><DataSourceReference>DataSource</DataSourceReference></DataSource></DataSources>" +
			"<DataSets><DataSet Name=\"Problems\"><Query><DataSourceName>DataSource</DataSourceName><CommandText>SELECT Status FROM Problem</CommandText></Query>" +
			"<Fields><Field Name=\"Status\"><DataField>Status</DataField></Field></Fields></DataSet></DataSets></Report>";

		/// <summary>
		/// Resolved from ServiceFactory on each access.
		/// </summary>
		private static IConfigServiceAPI Config => ServiceFactory.GetService<IConfigServiceAPI>();

		[Fact]
		public void ADisabledModuleHidesItsBusinessObjectUntilItIsEnabledAgain()
		{
			var session = AdminSession.Admin();
			var module = Config.GetTenantModules().Single(m => m.Name == "Problem Management");
			var tenant = Config.GetActiveTenants().Single(t => t.TenantUrl == AdminSession.TenantId);
			// the filter reads the disabled items as Global.RetrieveTenantModules hands them on (Global needs a web server to start)
			ModuleMetaDataFilter.Instance.Initialize((ctx, licensed, bundle, addOns) => Config.GetTenantDisabledModuleItems(ctx.ApplicationID(), null)
				.Select(i => new TenantModuleItemRecord { Name = i.Name, ItemType = i.ItemType, IncludeSubtypes = i.IncludeSubtypes, ModuleName = i.ModuleName, ModuleStateId = i.ModuleStateId }), () => false);
			try
			{
				// as AdminAPI.InsertTenantModule and AdminAPI.EnableModule do
				Config.InsertTenantModule(tenant.TenantRecordID, module.Id, true);
				// Each module change is followed by this notification, so the filter rereads the
				// disabled items before the next listing.
				ModularizationUtils.NotifyModularizationChanges(AdminSession.TenantId, session);
				// The state is looked up after the insert to get the ModuleStateId that the
				// updates below need.
				var state = Config.GetTenantModuleStates(AdminSession.TenantId).Single(s => s.ModuleName == module.Name);
				Assert.Contains(AppDesignCtrl.GetBusinessObjects(false, session), row => row[0] == "Problem#");

				Config.UpdateTenantModuleState(AdminSession.TenantId, state.ModuleStateId, false);
				ModularizationUtils.NotifyModularizationChanges(AdminSession.TenantId, session);
				Assert.DoesNotContain(AppDesignCtrl.GetBusinessObjects(false, session), row => row[0] == "Problem#");
				// Incident# stays listed while Problem# is hidden, so disabling hides only the
				// module's own items.
				Assert.Contains(AppDesignCtrl.GetBusinessObjects(false, session), row => row[0] == "Incident#");
				// Inserting the module again while its state exists throws
				// InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => Config.InsertTenantModule(tenant.TenantRecordID, module.Id, true));

				Config.UpdateTenantModuleState(AdminSession.TenantId, state.ModuleStateId, true);
				ModularizationUtils.NotifyModularizationChanges(AdminSession.TenantId, session);
				Assert.Contains(AppDesignCtrl.GetBusinessObjects(false, session), row => row[0] == "Problem#");
			}
			finally
			{
				// Runs even if an assertion fails, so the tenant ends with no module states, which
				// the last assertion checks.
				Config.RemoveTenantModuleState(AdminSession.TenantId, module.Id);
				ModularizationUtils.NotifyModularizationChanges(AdminSession.TenantId, session);
				// Initialising with nulls drops the delegate set at the start of the test.
				ModuleMetaDataFilter.Instance.Initialize(null, null);
			}

			Assert.Empty(Config.GetTenantModuleStates(AdminSession.TenantId));
		}

		[Fact]
		public void TheSavedCompanyContactIsReadBackBySetup()
		{
			var session = AdminSession.Admin();
			// The controller is found by name in the AdminUI assembly, and its static methods are
			// invoked through reflection with the session.
			var controller = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.CompanyInformationController");
			var info = (CompanyInformation)controller.GetMethod("GetCompanyInformation").Invoke(null, new object[] { session });
			info.PrimaryContact.FirstName = "Ada";
			info.PrimaryContact.LastName = "King Lovelace";
			info.PrimaryContact.Email = "ada@acme.test";
			info.PrimaryContact.Phone = "+1 555 0100";
			info.CompanyName = AdminSession.TenantId;
			info.hop.TZ = "UTC";
			info.DefaultCurrencyName = "USD";

			// SetCompanyInformation takes the edited info, a section name and the session.
			controller.GetMethod("SetCompanyInformation").Invoke(null, new object[] { info, "CompanyInformation", session });
			var saved = (CompanyInformation)controller.GetMethod("GetCompanyInformation").Invoke(null, new object[] { session });

			Assert.Equal("Ada", saved.PrimaryContact.FirstName);
			Assert.Equal("King Lovelace", saved.PrimaryContact.LastName);
			Assert.Equal("ada@acme.test", saved.PrimaryContact.Email);
			// The configuration service's contact gets the saved first and last names joined with
			// a space.
			Assert.Equal("Ada King Lovelace", Config.GetTenantContact(AdminSession.TenantId).FullName);
		}

		[Fact]
		public void ProvisionNewReportsPublishesTemplateReportsOnceAndReportsAnUnknownOne()
		{
			// the staging tenant, whose report folder the configuration service provisions (ProvisionTenant) as for a new tenant
			const string TenantId = "localhost_staging";
			// The staging database is attached under its own tenant id, with the same port rule as
			// AdminSession.
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			string sessionId = Guid.NewGuid().ToString("N");
			ODB.AttachDatabase(TenantId, sessionId, new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName,
				$"Host=127.0.0.1;Port={port};Database=tenant_staging;Username=postgres;Pooling=true", false, TenantId), false);
			var session = new SaaS.WebUI.SessionContext(new SessionInfo(TenantId, sessionId, "Admin", new SecondaryKeyInfo { Role = "Admin" }));
			Config.ProvisionTenant(TenantId, true);
			var service = new ReportingService2005();
			// The template folder is provisioned and given a data source connection before a
			// report is published into it.
			var templates = new ProvisionReport("ReportTemplates", service);
			templates.ProvisionFolders(false);
			templates.CreateConnection("127.0.0.1", "tenant", "reports", null, false);
			// A fresh name each run, so no earlier copy of the report can satisfy the assertions.
			string name = "Problems " + Guid.NewGuid().ToString("N");
			templates.PublishReport(Encoding.UTF8.GetBytes(Rdl), name, true);

			// The statement names the report in quotes. It runs twice to show that the second run
			// neither errs nor makes a second copy, then once more with a name that isn't in the
			// templates.
			var first = Patch(session, "ProvisionNewReports \"" + name + "\"");
			var again = Patch(session, "ProvisionNewReports \"" + name + "\"");
			var unknown = Patch(session, "ProvisionNewReports \"No such report\"");

			Assert.Empty(first.Errors);
			Assert.Empty(again.Errors);
			var tenantFolder = new ProvisionReport(TenantId, service);
			Assert.Equal(Rdl, Encoding.UTF8.GetString(tenantFolder.GetReportdefinition(name)));
			// Assert.Single confirms that running the patch twice left one report of that name.
			Assert.Single(tenantFolder.ListReports(), r => r.Name == name);
			// The unknown report yields exactly one error, beginning with this prefix.
			Assert.StartsWith("Unable to provision new reports due to: ", Assert.Single(unknown.Errors));
		}

		[Fact]
		public void CreatingStagingLocksTheStagingTenantWhileItIsMadeAndClearingForgetsIt()
		{
			var session = AdminSession.Admin();
			// The same instance is given to the staging creator and queried directly, so the test
			// sees the state the creator writes.
			var config = new CentralConfig.StandIn.ConfigServiceStandIn();
			var staging = new SaaS.WebUI.Staging.CreateStagingInstance("127.0.0.1", "tenant", "postgres", "", "", "", "/tmp/", session, null, config);
			string stagingId = config.StagingTenantApplicationId(AdminSession.TenantId);

			staging.UpdateTenantRecord();
			// While lockout is on, signing into the staging tenant answers TenantMaintenance;
			// after it is turned off, the same sign-in succeeds.
			staging.SetLockoutModeTrue();
			var locked = config.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", stagingId, "0", null).AuthenticationStatus;
			staging.SetLockoutModeFalse();
			var open = config.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", stagingId, "0", null).AuthenticationStatus;
			var reports = config.GetReportProvisionInfo(AdminSession.TenantId, "Admin", "Admin", null, null);
			staging.ClearTenantRecord();

			Assert.Equal(global::DataLayer.Security.AuthenticationStatus.TenantMaintenance, locked);
			Assert.Equal(global::DataLayer.Security.AuthenticationStatus.Success, open);
			Assert.Equal(new[] { "tenant", "127.0.0.1", "127.0.0.1", "postgres" }, new[] { reports.TenantDb, reports.TenantDatabaseServer, reports.ReportServer, reports.ReportsUser });
			// After clearing, the tenant no longer has a staging id, and setting lockout again
			// throws InvalidOperationException.
			Assert.Null(config.StagingTenantApplicationId(AdminSession.TenantId));
			Assert.Throws<InvalidOperationException>(() => staging.SetLockoutModeTrue());
		}

		[Fact]
		public void AnUploadedRemoteControlLicenceIsTakenForTheTenantAndRefusedForAnUnknownOne()
		{
			string licence = "<RemoteControlLicense><RemoteWebServiceUrl>http://127.0.0.1:8080/NtrStandIn/</RemoteWebServiceUrl><RemoteClientDownloadUrl>http://127.0.0.1:8080/NtrStandIn/client</RemoteClientDownloadUrl>" +
				"<RemoteTenantName>acme</RemoteTenantName><RemoteTenantAdminUsername>ntradmin</RemoteTenantAdminUsername><RemoteTenantAdminPassword>Ntr#1234</RemoteTenantAdminPassword></RemoteControlLicense>";

			// A taken licence answers a JSON object with empty metaData. An unknown tenant answers
			// a JSON exception naming that tenant.
			Assert.Equal("{\"metaData\":{}}", Upload("localhost", licence));
			Assert.Contains("\"exception\":\"Tenant 'nosuchtenant' is not configured", Upload("nosuchtenant", licence));
		}

		/// <summary>
		/// Runs the handler on a request built by FileUpload and returns what it wrote. The Flush
		/// pushes buffered response output into the StringWriter first.
		/// </summary>
		private static string Upload(string objectId, string licence)
		{
			var output = new System.IO.StringWriter();
			var context = new System.Web.HttpContext(new FileUpload(objectId, licence, output));
			new SaaS.WebUI.AdminUI.handlers.RemoteControlLicenseUploadHandler().ProcessRequest(context);
			context.Response.Flush();
			return output.ToString();
		}

		// a browser's multipart upload of one file to the handler
		private class FileUpload : System.Web.Hosting.SimpleWorkerRequest
		{
			/// <summary>
			/// Used both in the body and in the Content-Type header, so the two must match.
			/// </summary>
			private const string Boundary = "----upload";
			private readonly byte[] _body;

			/// <summary>
			/// The query string carries objectId, which the tests set to the tenant id the licence
			/// is for.
			/// </summary>
			public FileUpload(string objectId, string file, System.IO.TextWriter output)
				: base("/", System.IO.Path.GetTempPath(), "RemoteControlLicenseUploadHandler.ashx", "objectId=" + objectId, output)
			{
				// A single file part named 'file' with filename licence.xml, closed by the
				// boundary followed by '--'.
				_body = Encoding.UTF8.GetBytes("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"licence.xml\"\r\nContent-Type: text/xml\r\n\r\n" + file + "\r\n--" + Boundary + "--\r\n");
			}

			public override string GetHttpVerbName() => "POST";

			public override byte[] GetPreloadedEntityBody() => _body;

			/// <summary>
			/// Reporting the whole body as preloaded lets the runtime take it from
			/// GetPreloadedEntityBody without asking for more.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded() => true;

			/// <summary>
			/// Only Content-Length and Content-Type are answered; every other known header is null.
			/// </summary>
			public override string GetKnownRequestHeader(int index) => index == HeaderContentLength ? _body.Length.ToString() : index == HeaderContentType ? "multipart/form-data; boundary=" + Boundary : null;
		}

		/// <summary>
		/// Builds a Command element with one Statements child holding the text, applies it, and
		/// discards the out value.
		/// </summary>
		private static PatchResult Patch(ISessionContext session, string statements)
		{
			return MetadataPatch.ApplyCommandPatch(new XElement("Command", new XElement("Statements", statements)), session, true, out _);
		}
	}
}
