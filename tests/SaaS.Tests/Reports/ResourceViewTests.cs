/*
 * Writes a Change row and two FusionLink rows of the relationship CIAssociatedChange, each from
 * the change to a CI. It then checks that ResourceViewController reads those CIs back as the
 * change's resources in JSON and lists two events at the change's scheduled start.
 */
using System;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.ResourceView;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class ResourceViewTests
	{
		[Fact]
		public void TheCIsThatAChangeTouchesAreItsResources()
		{
			var session = new SeedSession("Admin", "Admin");
			// A 32-digit uppercase hex RecId from the "N" format, new on each run, so the change
			// and its links come from this run only.
			string change = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = new Connection(session))
			{
				using (var insert = new Insert("Change") { Connection = connection })
				{
					insert.SetValue("RecId", change);
					insert.SetValue("Subject", "Move the mail server");
					insert.SetValue("ScheduledStartDate", new DateTime(2026, 12, 28, 20, 0, 0));
					insert.SetValue("ScheduledEndDate", new DateTime(2026, 12, 28, 22, 0, 0));
					insert.Execute();
				}

				// Each CI gets its own FusionLink row with the change as SourceID, so
				// getCIResource is expected to return exactly these two CIs.
				foreach (var ci in new[] { "8486F85660BC26FD26E1F6DDC07BDF70", "0205823FE2628ACCFB9B283CDA6B132F" })
				{
					using (var link = new Insert("FusionLink") { Connection = connection })
					{
						link.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
						link.SetValue("SourceID", change);
						link.SetValue("TargetID", ci);
						link.SetValue("RelationshipName", "CIAssociatedChange");
						link.Execute();
					}
				}
			}

			string resources = ResourceViewController.getCIResource(change, session);

			// The expected JSON lists the second linked CI first, so the assertion relies on the
			// order getCIResource returns and not on the order of the inserts.
			Assert.Equal("[{\"id\":\"0205823FE2628ACCFB9B283CDA6B132F\",\"name\":\"Email\",\"type\":\"Service\"},{\"id\":\"8486F85660BC26FD26E1F6DDC07BDF70\",\"name\":\"SRV-MAIL\",\"type\":\"Computer\"}]", resources);
			string events = ResourceViewController.getEventList(change, session);
			// Counts the start-and-title fragment by splitting on it: the split gives one more
			// piece than there are matches, so two matches give three pieces and 3 - 1 = 2.
			Assert.Equal(2, events.Split(new[] { "\"startDate\":\"2026-12-28 20:00\",\"title\":\"Change \"" }, StringSplitOptions.None).Length - 1);
		}
	}
}
