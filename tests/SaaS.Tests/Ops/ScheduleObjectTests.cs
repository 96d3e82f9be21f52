using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Ops
{
	// the schedule entry object ScheduleEntry# and its members (97-schedules.sql): Services/ScheduleService.asmx reads the entry of a
	// parent as its member object, AppSetup/Services/SchedulingService.asmx GetValidationData offers the member's validation lists,
	// IntegrationController lists the entries.
	public class ScheduleObjectTests
	{
		[Fact]
		public void AParentsScheduleEntryIsReadAsItsMemberObject()
		{
			var session = AdminSession.Admin();
			string parent = Guid.NewGuid().ToString("N").ToUpperInvariant();
			var created = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "n1", ObjectType = "ScheduleEntry#WeeklySchedule",
				Fields = new List<ObjectCommandDataFieldValue> { Field("Name", "Change window"), Field("ParentLink_RecID", parent), Field("StartDate", "2027-01-04"),
					Field("StartTime", "2027-01-04 22:00"), Field("RecurEvery", "1"), Field("Tuesday", "true") } });
			Assert.Equal("OK", created.status);
			var service = new ScheduleService();

			var schedule = InRequest(session, () => service.GetScheduleDataByParentId(parent));

			Assert.Equal(created.newObjectIds["n1"], schedule.ObjectId);
			Assert.Equal("ScheduleEntry#WeeklySchedule", schedule.ObjectType);
			Assert.Equal<object>(true, schedule.Data.Objects[schedule.ObjectId].Values["Tuesday"]);
			// the integration schedules (AdminAPI.asmx IntegrationGetAllSchedulesGrid) list it with its description
			using (var connection = new Connection(session))
			{
				Assert.Contains(IntegrationController.GetSchedules(connection), s => s.RecId == schedule.ObjectId);
			}
			Assert.Equal("Every week on Tuesday", IntegrationController.GetScheduleGrid(session, schedule.ObjectId).Single().Description);
			var unknown = Assert.Throws<InvalidOperationException>(() => InRequest(session, () => service.GetScheduleDataByParentId(Guid.NewGuid().ToString("N"))));
			Assert.Equal("Object was not found. Object type 'ScheduleEntry#'.", unknown.Message);
		}

		// a validated field whose list shows another column than it stores (WeekNumber: WeekDisplay) is checked against that column's
		// first characters (SQLFunctions.Substring in ObjectTransaction)
		[Fact]
		public void AMonthlyEntryTakesAWeekNumberOfItsList()
		{
			var session = AdminSession.Admin();
			var created = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "n1", ObjectType = "ScheduleEntry#MonthlySchedule",
				Fields = new List<ObjectCommandDataFieldValue> { Field("Name", "Month end"), Field("StartDate", "2027-01-04"), Field("StartTime", "2027-01-04 22:00"), Field("RecurEvery", "3"),
					Field("WeekNumber", "2"), Field("WeekDay", "3") } });

			Assert.True(created.status == "OK", created.errors?.GetMessageText());
			// the grid names the week and weekday that the entry stores by number, and its recurrence
			Assert.Equal("The Second Tuesday of every 3 months", IntegrationController.GetScheduleGrid(session, created.newObjectIds["n1"]).Single().Description);
		}

		[Fact]
		public void AYearlyEntryOnADayOfAMonthIsDescribedWithThatDayAndMonth()
		{
			var session = AdminSession.Admin();
			var created = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "n1", ObjectType = "ScheduleEntry#YearlySchedule",
				Fields = new List<ObjectCommandDataFieldValue> { Field("Name", "Audit"), Field("StartDate", "2027-01-04"), Field("StartTime", "2027-01-04 06:00"), Field("RecurEvery", "1"),
					Field("UseMethod1", "true"), Field("MonthNumber", "7"), Field("DayNumber", "1") } });

			Assert.True(created.status == "OK", created.errors?.GetMessageText());
			Assert.Equal("Every year on July 1", IntegrationController.GetScheduleGrid(session, created.newObjectIds["n1"]).Single().Description);
		}

		// SchedulingService.asmx GetValidationData reads each validated field of the member object's metadata as below (in a test the
		// list's row limit cannot be read from the configuration inside a System.Web request, so the lists are read outside one)
		[Fact]
		public void AYearlyScheduleOffersWeeksWeekdaysAndMonthsADailyOneNone()
		{
			var session = AdminSession.Admin();
			var yearly = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("ScheduleEntry#YearlySchedule", session);

			Assert.Equal(new[] { "MonthNumber", "WeekDay", "WeekNumber" }, yearly.ValidatedFields.Keys.OrderBy(k => k));
			var months = ValidationListDataController.GetValidationListDataWithoutCondition(yearly.TableRef, "MonthNumber", "%", string.Empty, session);
			Assert.Equal("January December", months.Data.First()[1] + " " + months.Data.Last()[1]);
			Assert.Empty(Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("ScheduleEntry#DailySchedule", session).ValidatedFields);
		}

		// a web service request of the session; the group object is read first, so that the metadata, cache, connection and language settings
		// are read before the request installs the web configuration
		private static T InRequest<T>(SaaS.WebUI.SessionContext session, Func<T> call)
		{
			Assert.Equal("ScheduleEntryType", Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("ScheduleEntry#", session).TypeSelectorFieldRef);
			Assert.NotNull(SaaS.Localization.Infrastructure.LocalizationInstance.LanguageConfiguration);
			Command.SetThreadLevelCommandTimeout(60);
			System.Web.HttpContext.Current = SystemWebContext.Create("http://localhost/Services/ScheduleService.asmx", "", new StringWriter());
			SaaS.WebUI.SessionContext.CopyToDictionary(session, System.Web.HttpContext.Current.Items);
			try
			{
				return call();
			}
			finally
			{
				System.Web.HttpContext.Current = null;
			}
		}

		private static ObjectCommandDataFieldValue Field(string name, string value) => new ObjectCommandDataFieldValue { Name = name, Value = value };

		[Fact]
		public void ADailyEntryEveryTwoDaysIsDescribedSo()
		{
			var session = AdminSession.Admin();
			var created = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "n1", ObjectType = "ScheduleEntry#DailySchedule",
				Fields = new List<ObjectCommandDataFieldValue> { Field("Name", "Backup"), Field("StartDate", "2027-01-04"), Field("StartTime", "2027-01-04 02:00"), Field("RecurEvery", "2") } });

			Assert.True(created.status == "OK", created.errors?.GetMessageText());
			Assert.Equal("Every 2 days", IntegrationController.GetScheduleGrid(session, created.newObjectIds["n1"]).Single().Description);
		}
	}
}
