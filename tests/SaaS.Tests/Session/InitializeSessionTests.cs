/*
 * Runs the Session service's InitializeSession the way an anonymous login-page request reaches it,
 * and checks that it reports the tenant's LogoutOnSessionExpiry setting while leaving the caller
 * unauthorized. The test installs a management implementation, turns the setting on, and builds a
 * System.Web request context holding the items the request modules would set. It then points the
 * app domain's application paths at the web project's src folder and makes that context current.
 * The finally block undoes the context, the path data and the setting, even when an assertion
 * fails.
 */
using System;
using System.IO;
using System.Web;
using DataLayer;
using Xunit;

namespace SaaS.Tests.Session
{
	// Session.asmx InitializeSession for a caller of the tenant localhost before any sign-in (page load of the login page)
	public class InitializeSessionTests
	{
		/// <summary>
		/// Writes LogoutOnSessionExpiry into the tenant's TenantSetting table; no where clause is
		/// added, so no particular row is picked out.
		/// </summary>
		private static void SetLogoutOnSessionExpiry(bool value)
		{
			using (var connection = new Connection(TenantData.Tenant()))
			using (var update = new Update("TenantSetting") { Connection = connection })
			{
				update.SetValue("LogoutOnSessionExpiry", value);
				update.Execute();
			}
		}

		[Fact]
		public void AnAnonymousCallerGetsItsTenantsLogoutOnSessionExpiryWithoutASession()
		{
			// Creates the non-public FarmServer type by reflection (the true argument allows a
			// non-public constructor) and installs it as the management implementation before the
			// service runs.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			SetLogoutOnSessionExpiry(true);
			// Walks up from the test output folder to the first folder that contains
			// 001_SaaSWebUI; if there is none, root becomes null and the loop throws.
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			var context = SystemWebContext.Create("http://localhost/services/Session.asmx/InitializeSession", "", new StringWriter());
			// what the modules SecurityController (tenant from the host) and AvailabilityController set for a caller without a session
			context.Items[SaaS.WebUI.ContextConst.ApplicationId] = "localhost";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = new SaaS.WebUI.SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(context));
			// Gives System.Web the web project's src folder as the physical root and / as the
			// virtual root of this request.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = context;
			try
			{
				var status = new SaaS.WebUI.Services.Session().InitializeSession();

				Assert.True(status.LogoutOnSessionExpiry);
				Assert.Equal("localhost", status.AppName);
				Assert.False(status.Authorized);
				Assert.Equal("", status.UserName);
				// The service must not sign anyone in: the session context in the request items
				// still has no login id.
				Assert.Null(((SaaS.WebUI.SessionContext)context.Items[SaaS.WebUI.ContextConst.SessionContext]).LoginID());
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
				SetLogoutOnSessionExpiry(false);
			}
		}
	}
}
