/*
 * Saves change calendars through AppDesignCtrl as the admin and reads them back through read-only
 * metadata. The tests check how $(Field) placeholders are stored, that a duplicate name is
 * refused, and which validation values with colors are offered for a calendar's object.
 */
using System;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Tests.Admin;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>A calendar of changes designed by the admin (the change calendar handler shows its events).</summary>
	public class ChangeCalendarTests
	{
		[Fact]
		public void ASavedCalendarKeepsItsTextsAsIndexedExpressions()
		{
			var session = AdminSession.Admin();
			string name = "Changes" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// A second save under the same name throws UserInterfaceException, as the last assert
			// checks.
			AppDesignCtrl.SaveCalendar(new CalendarMetaData
			{
				CalendarName = name, TableRef = "Change#", StartDateFieldRef = "ScheduledStartDate", EndDateFieldRef = "ScheduledEndDate",
				TitleText = "$(Subject)", HeaderText = "Change $(ChangeNumber)", Body = "Status: $(Status)"
			}, true, session);

			// On save each $(Field) becomes $(n), an index into Expressions. The numbering runs
			// Body, then HeaderText, then TitleText, so Status is 0, ChangeNumber 1 and Subject 2.
			var calendar = global::DataLayer.Meta.Readonly.Get<ICalendarMetaData>(name, session);
			Assert.Equal("Change#", calendar.TableRef);
			Assert.Equal("Status: $(0)", calendar.Body);
			Assert.Equal("Change $(1)", calendar.HeaderText);
			Assert.Equal("$(2)", calendar.TitleText);
			Assert.Equal(new[] { "Status", "ChangeNumber", "Subject" }, new[] { calendar.Expressions[0].FieldRefs[0], calendar.Expressions[1].FieldRefs[0], calendar.Expressions[2].FieldRefs[0] });
			Assert.Throws<UserInterfaceException>(() => AppDesignCtrl.SaveCalendar(new CalendarMetaData { CalendarName = name, TableRef = "Change#" }, true, session));
		}

		[Fact]
		public void TheCalendarsInitialLoadFindsItsBriefAndTheStatusColorsOfItsObject()
		{
			var session = AdminSession.Admin();
			string name = "Changes" + Guid.NewGuid().ToString("N").Substring(0, 6);
			AppDesignCtrl.SaveCalendar(new CalendarMetaData { CalendarName = name, TableRef = "Change#", StartDateFieldRef = "ScheduledStartDate", EndDateFieldRef = "ScheduledEndDate", MainFieldRef = "Status" }, true, session);

			Assert.Equal("Change#", global::DataLayer.Meta.Readonly.Get<ICalendarMetaDataBrief>(name, session).TableRef);
			// The first element of each entry is the validation list value. Change and Incident
			// have different status lists, and a field with no validation list gives none.
			var changeStatuses = AppDesignCtrl.GetValidationListValueWithColors(session, "Change#", "Status").Select(c => c[0]).ToList();
			Assert.Contains("Scheduled", changeStatuses);
			Assert.DoesNotContain("Active", changeStatuses);
			Assert.Contains("Active", AppDesignCtrl.GetValidationListValueWithColors(session, "Incident#", "Status").Select(c => c[0]));
			Assert.Empty(AppDesignCtrl.GetValidationListValueWithColors(session, "Change#", "Subject"));
		}
	}
}
