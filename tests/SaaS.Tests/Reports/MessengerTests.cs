/*
 * Checks which messages a user reads: of three posts by Admin, one to all, one to User1 and one to
 * Admin, User1 gets the first two. The run suffix filters out messages from other runs, and the
 * bodies are sorted before comparing because the order of getUserMessages is not asserted.
 */
using System;
using System.Linq;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Messenger;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class MessengerTests
	{
		[Fact]
		public void AUserReadsMessagesToAllAndToThemButNotToOthers()
		{
			var session = new SeedSession("Admin", "Admin");
			string run = Guid.NewGuid().ToString("N").Substring(0, 8);
			MessengerController.postMessage("Admin", "all", "Maintenance tonight " + run, null, session);
			MessengerController.postMessage("Admin", "User1", "Your laptop is ready " + run, null, session);
			MessengerController.postMessage("Admin", "Admin", "Note to self " + run, null, session);

			var bodies = MessengerController.getUserMessages("User1", 0, session).Select(m => m.MessageBody).Where(b => b.EndsWith(run)).ToList();

			Assert.Equal(new[] { "Maintenance tonight " + run, "Your laptop is ready " + run }, bodies.OrderBy(b => b).ToArray());
		}
	}
}
