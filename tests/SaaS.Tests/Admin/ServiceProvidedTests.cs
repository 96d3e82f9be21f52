/*
 * Tests the setup wizard's list items: services provided, teams and change types. The tests reach
 * the setup controllers through reflection: each one looks up the controller type by name, closes
 * the generic SaveListItem, GetListItems or RemoveListItem method over the item type, and invokes
 * it as a static method with the admin session. Every test gives its item a title with a random
 * six-character suffix. It then filters the shared tenant's lists by that title, so seeded rows
 * and rows from other runs do not affect the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.Controllers.ApplicationSetup;
using Xunit;

namespace SaaS.Tests.Admin
{
	// the setup wizard's services provided list (ApplicationSetup.asmx SaveServiceProvided / LoadServicesProvided) and its teams (SaveTeam)
	public class ServiceProvidedTests
	{
		[Fact]
		public void ASavedServiceKeepsTheIdItWasGivenSoSavingItAgainUpdatesIt()
		{
			var session = AdminSession.Admin();
			// The type is found by its full name in the assembly that holds AppDesignCtrl. If the
			// name does not match, GetType returns null and the GetMethods call on the next line
			// throws.
			var controller = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupGenericController");
			// Single throws unless exactly one public method is named SaveListItem.
			// MakeGenericMethod then binds it to ServiceProvided, and Invoke with a null target
			// calls it statically.
			var save = controller.GetMethods().Single(m => m.Name == "SaveListItem").MakeGenericMethod(typeof(ServiceProvided));
			// GetListItems has more than one overload, so the parameter count of 1 picks the one
			// that takes only the session.
			var load = controller.GetMethods().Single(m => m.Name == "GetListItems" && m.GetParameters().Length == 1).MakeGenericMethod(typeof(ServiceProvided));
			// The "N" format gives 32 hex digits with no dashes. The first six make the title
			// unique enough for the StartsWith filter below.
			string title = "Scanning " + Guid.NewGuid().ToString("N").Substring(0, 6);

			// The first save passes no id. The returned item carries the id it was stored under,
			// and the second save reuses that id.
			var saved = (ServiceProvided)save.Invoke(null, new object[] { session, new ServiceProvided { title = title, description = "scan jobs" } });
			// Passing the stored id makes this save an update. If it inserted a new row instead,
			// the prefix filter below would find two items.
			save.Invoke(null, new object[] { session, new ServiceProvided { id = saved.id, title = title + " Colour", description = "colour scans" } });

			// The prefix matches both the first title and the "Colour" title, so an insert and an
			// update give different results here.
			var listed = ((List<ServiceProvided>)load.Invoke(null, new object[] { session })).Where(s => s.title.StartsWith(title)).ToList();
			// Pairing id and title in one string checks, in one comparison, that exactly one row
			// exists, that its id is unchanged and that its title is the new one.
			Assert.Equal(new[] { saved.id + "|" + title + " Colour" }, listed.Select(s => s.id + "|" + s.title));
		}

		[Fact]
		public void AServiceTheWizardMadeIsRemovedAfterItsDeactivationAndASeededOneIsNot()
		{
			var session = AdminSession.Admin();
			var assembly = typeof(AppDesignCtrl).Assembly;
			var controller = assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupGenericController");
			var save = controller.GetMethods().Single(m => m.Name == "SaveListItem").MakeGenericMethod(typeof(ServiceProvided));
			var load = controller.GetMethods().Single(m => m.Name == "GetListItems" && m.GetParameters().Length == 1).MakeGenericMethod(typeof(ServiceProvided));
			var remove = controller.GetMethods().Single(m => m.Name == "RemoveListItem").MakeGenericMethod(typeof(ServiceProvided));
			// DeactivateServiceProvided is an ordinary method on the other controller. It takes
			// the id first and the session second, the opposite order from the generic methods.
			var deactivate = assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupController").GetMethod("DeactivateServiceProvided");
			string title = "Printing " + Guid.NewGuid().ToString("N").Substring(0, 6);

			// as ApplicationSetup.asmx SaveServiceProvided, DeactivateServiceProvided and RemoveServiceProvided
			var saved = (ServiceProvided)save.Invoke(null, new object[] { session, new ServiceProvided { title = title, description = "print jobs" } });
			// Deactivation returns the updated item, and its standard and selected flags are
			// checked below.
			var deactivated = (ServiceProvided)deactivate.Invoke(null, new object[] { saved.id, session });
			// Removing an item the wizard created succeeds without an exception. The assertion on
			// the next-but-three line confirms it is gone from the list.
			remove.Invoke(null, new object[] { session, saved.id });
			// Reflection wraps any exception thrown inside the invoked method in a
			// TargetInvocationException. The controller's own message is therefore read from
			// InnerException.
			var refused = Assert.Throws<System.Reflection.TargetInvocationException>(() => remove.Invoke(null, new object[] { session, "0205823FE2628ACCFB9B283CDA6B132F" }));

			// A tuple comparison checks both flags at once. Both must be false after deactivation.
			Assert.Equal((false, false), (deactivated.standard, deactivated.selected));
			// The list is read after the removal, so a title match here would mean the row
			// survived.
			Assert.DoesNotContain((List<ServiceProvided>)load.Invoke(null, new object[] { session }), s => s.title == title);
			Assert.Equal("You may not remove predefined object.", refused.InnerException.Message); // the seeded service Email
		}

		[Fact]
		public void ATeamTheWizardMakesHasTheSignedInUserForItsManager()
		{
			var session = AdminSession.Admin();
			var controller = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupGenericController");
			// The same generic SaveListItem is bound to Team instead of ServiceProvided.
			var save = controller.GetMethods().Single(m => m.Name == "SaveListItem").MakeGenericMethod(typeof(Team));

			// as ApplicationSetup.asmx SaveTeam; Team.BeforeInsert names the manager
			var saved = (Team)save.Invoke(null, new object[] { session, new Team { title = "Field team " + Guid.NewGuid().ToString("N").Substring(0, 6), email = "field@example.test" } });

			// The manager fields are read straight from the team's table, so the test does not
			// depend on what the saved Team object carries back.
			using (var connection = AdminSession.Open(session))
			using (var query = new global::DataLayer.Query { Connection = connection })
			{
				// StandardUserTeam is queried by the RecId returned from the save, which selects
				// exactly the team just made.
				query.AddTable("StandardUserTeam");
				query.AddFields("TeamManager", "TeamManagerEmail");
				query.AddWhere(r => r.tf["RecId"] == saved.id);
				// Single fails if the id matched no row, or more than one.
				var manager = query.Select(r => r.tf["TeamManager"].FetchString() + "|" + r.tf["TeamManagerEmail"].FetchString()).Single();
				// The expected manager name and email are those of the signed-in admin user in the
				// seeded tenant.
				Assert.Equal("Admin|admin@localhost", manager);
			}
		}

		[Fact]
		public void AChangeTypeIsSavedWithItsDescriptionAndRiskAndListedAsDeactivated()
		{
			var session = AdminSession.Admin();
			var assembly = typeof(AppDesignCtrl).Assembly;
			// SaveChangeType and DeactivateChangeType are ordinary methods on this controller, and
			// both take the session last.
			var setup = assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupController");
			// Listing and removing change types still go through the generic controller's methods,
			// bound to ChangeType.
			var generic = assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupGenericController");
			var load = generic.GetMethods().Single(m => m.Name == "GetListItems" && m.GetParameters().Length == 1).MakeGenericMethod(typeof(ChangeType));
			string title = "Relocation " + Guid.NewGuid().ToString("N").Substring(0, 6);

			// as ApplicationSetup.asmx SaveChangeType, DeactivateChangeType and LoadChangeClassification
			var saved = (ChangeType)setup.GetMethod("SaveChangeType").Invoke(null, new object[] { new ChangeType { title = title, description = "moving a rack", riskAssessmentType = 2, sortOrder = 7 }, session });
			// Deactivation is expected to leave selected false, which the final assertion checks.
			setup.GetMethod("DeactivateChangeType").Invoke(null, new object[] { saved.id, session });

			// The item is read before removal. Single fails if the saved id is missing from the
			// list.
			var listed = ((List<ChangeType>)load.Invoke(null, new object[] { session })).Single(c => c.id == saved.id);
			// the change calendar lists every change type: the one made here goes again
			generic.GetMethod("RemoveListItem").MakeGenericMethod(typeof(ChangeType)).Invoke(null, new object[] { session, saved.id });
			// The assertion runs after the removal, so the row is cleaned up even when a value
			// does not match. Sort order 7 and risk type 2 must come back exactly as saved.
			Assert.Equal((title, "moving a rack", 2, 7, false), (listed.title, listed.description, listed.riskAssessmentType, listed.sortOrder, listed.selected));
		}
	}
}
