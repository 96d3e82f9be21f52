using System;
using System.Linq;
using System.Reflection;
using DataLayer;
using MetaDataDefinition;
using SaaS.Tests.Admin;
using SaaS.WebUI;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.IPCM;
using SaaS.WebUI.SelfService;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>The self-service portal's announcements and top FAQ topics and the employee's IPCM extension, 74-ssannounce.sql.</summary>
	public class SelfServiceAnnouncementTests
	{
		private static SessionContext User1()
		{
			var admin = AdminSession.Admin();
			return new SessionContext(new global::DataLayer.SessionInfo(AdminSession.TenantId, admin.SessionId(), "User1", new SecondaryKeyInfo { Role = "SelfService" }));
		}

		[Fact]
		public void ASelfServiceUserSeesTheCurrentAnnouncementsAndThePublishedFaq()
		{
			var session = User1();
			// what GetTopTopics lists, read with the self-service role's rights
			Assert.Contains(HEAT.FAQ.Controllers.FAQController.GetArticles(session, 10, true), a => a.Question == "How do I reset my VPN password?");
			// what GetAnnouncements(count) answers, as User1 calls SelfService/SelfServiceSvc.asmx (its performance log reads the
			// web configuration, which Mono can't open outside a server, so the method it calls is called)
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60); // read before the System.Web request hides App.config
			SaaS.WebUI.Licensing.License.Start(); // as the application starts it; the tenant's licence has self service
			var context = SystemWebContext.Create("http://localhost/SelfService/SelfServiceSvc.asmx/GetAnnouncements", "", System.IO.TextWriter.Null);
			context.Items[ContextConst.SessionContext] = session;
			System.Web.HttpContext.Current = context;
			try
			{
				var service = (SelfServiceSvc)Activator.CreateInstance(typeof(SelfServiceSvc));
				var result = (global::SaaS.WebUI.Services.GenericResult)typeof(SelfServiceSvc).GetMethod("GetAnnouncements", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { 10, true });
				// the expired mail outage is left out; the body comes without its HTML
				Assert.Equal(new[] { "New VPN client|Install the new VPN client from the portal." }, ((CommandList)result.Data[0]).Select(a => a.text + "|" + a.description));
			}
			finally { System.Web.HttpContext.Current = null; }
		}

		[Fact]
		public void TheSignedInEmployeeKeepsAnIpcmExtensionThatASelfServiceUserMayNotChange()
		{
			var admin = AdminSession.Admin();
			try
			{
				Assert.Empty(IPCMController.SetCurrentUserIPCMExtension("4711", admin).errorMessages ?? new System.Collections.Generic.List<string>());
				Assert.Equal("4711", IPCMController.GetCurrentUserIPCMExtension(admin));
				var denied = Assert.ThrowsAny<Exception>(() => IPCMController.SetCurrentUserIPCMExtension("555", User1()));
				Assert.Contains("does not have rights to update field IPCM_OverrideDN", denied.Message);
				Assert.Equal("", IPCMController.GetCurrentUserIPCMExtension(User1()));
			}
			finally
			{
				IPCMController.SetCurrentUserIPCMExtension(null, admin);
			}
		}
	}
}
