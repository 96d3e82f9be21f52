/*
 * Checks that MessengerService, created by reflection the way the asmx host creates it, posts a
 * message as the user of the current request. A message for User1 is posted first. The service
 * then posts inside a hand-built HttpContext carrying the Admin session. Admin's messages must
 * include the service's post with CreatedBy Admin, but not the one sent to User1.
 */
using System;
using System.Linq;
using SaaS.WebUI;
using SaaS.WebUI.Messenger;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class MessengerServiceTests
	{
		[Fact]
		public void TheAsmxHostBuildsTheMessengerServiceAndItPostsAsTheSignedInUser()
		{
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			string body = "Desk moves to room 4 " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// the data layer's commands read their settings before the System.Web request hides App.config
			MessengerController.postMessage("Admin", "User1", "For User1 " + body, null, session);
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			// as the signed-in Admin calls Messenger/MessengerService.asmx, whose page names the class the host creates
			var context = SystemWebContext.Create("http://localhost/Messenger/MessengerService.asmx/postMessage", "", System.IO.TextWriter.Null);
			context.Items[ContextConst.SessionToken] = "token";
			context.Items[ContextConst.SessionRole] = "Admin";
			context.Items[ContextConst.SessionUser] = "Admin";
			context.Items[ContextConst.SessionContext] = session;
			// The request items carry the token, role, user and session that the service reads.
			// Current is reset in finally.
			System.Web.HttpContext.Current = context;
			try
			{
				var service = (MessengerService)Activator.CreateInstance(typeof(MessengerService));
				Assert.Equal(0, service.postMessage("Admin", body).Code);
			}
			finally { System.Web.HttpContext.Current = null; }

			var admins = MessengerController.getUserMessages("Admin", 0, session);
			Assert.Equal("Admin", admins.Single(m => m.MessageBody == body).CreatedBy);
			// The message to User1 was sent by Admin yet must not appear in Admin's list, so the
			// list holds messages addressed to the user, not messages sent by them.
			Assert.DoesNotContain(admins, m => m.MessageBody == "For User1 " + body);
		}
	}
}
