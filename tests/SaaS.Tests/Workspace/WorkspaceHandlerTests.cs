/*
 * Tests drive the web UI's workspace handlers, layout lists, binary field reader, OData mapping
 * and layout template against the seeded tenant database, using Admin sessions from
 * WorkspaceSession.Admin. Handler tests build a System.Web context with SystemWebContext.Create
 * and put it into HttpContext.Current only for the length of ProcessRequest, clearing it in a
 * finally block so later tests on the thread start without it. AdminBeforeRequest has to run
 * before any such context exists, so that the configuration its calls read is loaded while
 * App.config can still be seen. Non-public members, such as the binary reader and the FarmServer
 * type, are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using HEAT.WebUI;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using SaaS.WebUI;
using SaaS.WebUI.handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;
using ScriptBuilder;
using ServiceManager.AppServer.Contract;
using ServiceManager.EDM;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class WorkspaceHandlerTests
	{
		// a signed-in Admin, with what reads the configuration first doing so before the System.Web request hides App.config (SystemWebContext)
		private static SessionContext AdminBeforeRequest()
		{
			var session = WorkspaceSession.Admin();
			// Each of these calls reads a different piece of configuration or metadata, so all of
			// it is loaded before a request context exists.
			global::DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions>("Admin", session);
			global::DataLayer.Security.Authorization.CanRunAdminTool(session);
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			// Forces the static constructor of Workspaces to run here instead of on first use
			// inside a request.
			RuntimeHelpers.RunClassConstructor(typeof(SaaS.WebUI.Layout.Workspaces).TypeHandle);
			SaaS.WebUI.Licensing.License.Start();
			// the platform modules as the start registers them (Mono fails to load one scanned OWIN type the first time only)
			for (int i = 0; NinjectUtils.Application == null && i < 2; i++)
				try { NinjectUtils.RegisterModules(null); } catch (TypeLoadException) { }
			// The caller gets the same session that the warm-up calls used.
			return session;
		}

		// the URL data workspace handler as a signed-in Admin asks for one of the role's URL workspaces (35-workspace2.sql)
		private static string UrlWorkspacePage(string workspaceId, out string contentType)
		{
			// The session is made and warmed before the context is created, as AdminBeforeRequest
			// requires.
			var session = AdminBeforeRequest();
			var output = new StringWriter();
			// Escaping turns the '#' in ids such as UrlWorkspace#Hours into %23, so the whole id
			// reaches the handler as one workspaceId value. The handler writes its body into the
			// given StringWriter.
			var context = SystemWebContext.Create("http://localhost/Handlers/URLDataWorkspaceHandler.ashx", "workspaceId=" + Uri.EscapeDataString(workspaceId), output);
			// The token, role and session are placed in the request's Items, where the handler's
			// request finds them without a sign-in.
			context.Items[ContextConst.SessionToken] = "token";
			context.Items[ContextConst.SessionRole] = "Admin";
			context.Items[ContextConst.SessionContext] = session;
			// Sets the static context, so that code reading HttpContext.Current during the handler
			// sees this request.
			HttpContext.Current = context;
			try
			{
				new URLDataWorkspaceHandler().ProcessRequest(context);
			}
			finally
			{
				// Cleared even when the handler throws, so the context does not leak into the next
				// test.
				HttpContext.Current = null;
			}
			// The content type is read from the response after the handler has finished, and the
			// body from the writer.
			contentType = context.Response.ContentType;
			return output.ToString();
		}

		[Fact]
		public void TheKernelMakesTheClientDataThatExtDirectsClientDataControllerTakes()
		{
			// At most two attempts: a TypeLoadException is swallowed, and the loop stops as soon
			// as Application is set.
			for (int i = 0; NinjectUtils.Application == null && i < 2; i++)
				try { NinjectUtils.RegisterModules(null); } catch (TypeLoadException) { }
			// DirectRouter/Index actions ClientData.GetFormData/Save/TakeAction: the controller takes an IClientData (its ClientData signs the request in)
			var request = NinjectUtils.Kernel.CreateRequest(typeof(HEAT.WebUI.IClientData), null, new Ninject.Parameters.IParameter[0], false, true);

			// Checks only that the kernel finds a way to resolve IClientData. No instance is
			// built.
			Assert.True(NinjectUtils.Kernel.CanResolve(request));
		}

		[Fact]
		public void TheBinaryFieldOfARecordIsReadAsItIsStored()
		{
			var session = WorkspaceSession.Admin();
			// The bytes are written as they stand, and the test then expects the same array back.
			byte[] photo = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x16 };
			using (var connection = new global::DataLayer.Connection(session))
			using (var update = new global::DataLayer.Update("Profile") { Connection = connection })
			{
				update.SetValue("EmployeePhoto", photo);
				// The update is limited to the profile whose LoginID is User2, so only that one
				// row changes.
				update.AddWhere(r => r.tf["LoginID"] == "User2");
				update.Execute();
			}
			// what BinaryFieldDownloader.ashx and BusinessObjectImageHandler.ashx answer for o=TableRef#RecId, f=field
			var read = typeof(SaaS.WebUI.Handlers.BinaryFieldDownloader).GetMethod("GetByteArrayData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			Func<string, string, byte[]> data = (o, f) => (byte[])read.Invoke(null, new object[] { o, f, null, session });

			// The id is read as a TableRef of Profile#Employee followed by a RecId after the last
			// '#'.
			Assert.Equal(photo, data("Profile#Employee#58A0000000000000000000000000A001", "EmployeePhoto"));
			// A field the table does not have gives null instead of an exception.
			Assert.Null(data("Profile#Employee#58A0000000000000000000000000A001", "NoSuchField"));
		}

		[Fact]
		public void ADataWorkspaceShowsTheHtmlOfItsRecord()
		{
			// The record's HTML comes back exactly as stored, with the content type set to
			// text/html.
			Assert.Equal("<h1>Opening hours</h1><p>Monday to Friday, 8:00 to 18:00.</p>", UrlWorkspacePage("UrlWorkspace#Hours", out string contentType));
			Assert.Equal("text/html", contentType);
		}

		[Fact]
		public void AWebAddressWorkspaceOrAnUnknownOneShowsNoData()
		{
			// An address workspace and an id that matches no workspace both give an empty body,
			// with nothing written to the output.
			Assert.Equal("", UrlWorkspacePage("UrlWorkspace#Intranet", out _));
			Assert.Equal("", UrlWorkspacePage("UrlWorkspace#Nothing", out _));
		}

		[Fact]
		public void AWorkspaceIdTakesItsTabTitleWithHyphensForSpaces()
		{
			// the self-service role's "My Items" tab (03-metadata.sql), as Workspace.asmx GetWorkspaces lists it
			var workspaces = SaaS.WebUI.Layout.Workspaces.WorkspaceList("SelfService", AdminBeforeRequest()).AllWorkspaces;

			// The ID joins the profile, a '#', and the tab title with each space replaced by a
			// hyphen. For example, "My Items" under MyItemsSelfService gives
			// MyItemsSelfService#My-Items.
			Assert.Equal("MyItemsSelfService#My-Items", workspaces.Single(w => w.Profile == "MyItemsSelfService").ID);
		}

		[Fact]
		public void AWorkspaceLinkOfARoleTheUserLacksIsNotOpened()
		{
			// RunWorkspaceLink.go as the Report Manager, whose only role it is (56-rptmgr.sql), names the Admin role's link workspace
			var admin = AdminBeforeRequest();
			// Creates the non-public FarmServer type through its non-public constructor and
			// installs it as the management implementation that the handler uses.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// Reuses the Admin session's id, so the database attached for it is used, but signs in
			// as RptMgr in the ReportManager role only.
			var session = new SessionContext(new global::DataLayer.SessionInfo(WorkspaceSession.TenantId, admin.SessionId(), "RptMgr", new MetaDataDefinition.SecondaryKeyInfo { Role = "ReportManager" }));
			var context = SystemWebContext.Create("http://localhost/RunWorkspaceLink.go", "rwlWorkspaceId=LinkWorkspace%23IncidentLoader&rwlRole=Admin", new StringWriter());
			context.Items[ContextConst.SessionContext] = session;
			HttpContext.Current = context;
			// Set only while the handler runs. It is reset to null in the finally block below.
			AppDomain.CurrentDomain.SetData(".appVPath", "/"); // the site's root, where System.Web resolves a redirect
			try
			{
				// The refusal has to come as an exception whose message contains "not assigned".
				Assert.Contains("not assigned", Assert.ThrowsAny<Exception>(() => new SaaS.WebUI.Handlers.RunWorkspaceLink().ProcessRequest(context)).Message);
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
			// No redirect location was set, so the link workspace was not opened.
			Assert.Null(context.Response.RedirectLocation);
		}

		[Fact]
		public void AnExpandedRelationshipIsTheModelsNavigationSoSelectKeepsBoth()
		{
			var session = WorkspaceSession.Admin();
			// Builds the EDM model for Incident from the session's metadata and loads a seeded
			// incident to map onto it.
			var model = new EdmProvider().GetEdmModelFromSessionContext("Incident", session);
			var type = (IEdmEntityType)model.FindDeclaredType("ServiceManager.Incident");
			var incident = new RetrieveDataHelper().GetBusinessObjectInstance(session, "Incident", "F235FE5CEEBA04C80C3FEE09CF89C53C", null);
			// Builds a one-object dependent list whose only field is Subject.
			Func<string, List<WebServiceBusinessObject>> note = subject => new List<WebServiceBusinessObject>
			{
				new WebServiceBusinessObject { FieldValues = new List<WebServiceFieldValue> { new WebServiceFieldValue { Name = "Subject", Value = subject } } }
			};

			// Dependents are handed over under the relationship's name, IncidentContainsJournal,
			// which is also the navigation property read below.
			var entity = new EdmObjectMapper().MapBusinessObjectToEdmEntityObject(type, incident, new List<GetDependentObjectsModel>
			{
				new GetDependentObjectsModel { ObjectName = "IncidentContainsJournal", objects = new List<List<WebServiceBusinessObject>> { note("Called user"), note("Reset token") } }
			});

			// The entity's type is the model's declared Incident type itself, not a copy.
			Assert.Same(type, entity.GetEdmType().Definition);
			Assert.True(entity.TryGetPropertyValue("IncidentContainsJournal", out object journal));
			// Both journal subjects come back in the order they were given.
			Assert.Equal(new[] { "Called user", "Reset token" }, ((EdmEntityObjectCollection)journal).Select(j => { j.TryGetPropertyValue("Subject", out object s); return (string)s; }));
		}

		[Fact]
		public void TheShellLayoutTemplateCompilesToJsonForTheTenant()
		{
			// Walks up from the test's base directory until it reaches a folder that holds
			// 001_SaaSWebUI.
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(dir.FullName, "001_SaaSWebUI")))
				dir = dir.Parent;
			string template = Path.Combine(dir.FullName, "001_SaaSWebUI", "src", "layout", "definitions", "Main.tpl");

			// Compiles Main.tpl for the localhost tenant with an empty third argument, then parses
			// the output as JSON.
			var layout = JObject.Parse(new TPL(new BaseEnvironment()).CompileTpl(template, "localhost", ""));

			Assert.Equal("border", (string)layout["layout"]);
			// The second item of the root border layout carries the itemId "workspaces".
			Assert.Equal("workspaces", (string)layout["items"][1]["itemId"]);
			// A template path that does not exist gives FileNotFoundException.
			Assert.Throws<FileNotFoundException>(() => new TPL(new BaseEnvironment()).CompileTpl(Path.ChangeExtension(template, ".none"), "localhost", ""));
		}
	}
}
