/*
 * Tests CSV imports through the upload file adapter. Every test goes through QueueRun, which
 * creates an upload connection, stores the CSV bytes as its uploaded file, creates an integration
 * for a target business object with a field mapping, and schedules it to run now.
 * IntegrationServiceStandIn.RunQueued then executes the queue, and the run status and the
 * resulting records are checked. A short tag taken from a GUID is added to each row's values, so
 * the Like queries see only this run's records.
 */
using System;
using System.Linq;
using System.Text;
using BrideRa.Integration.Adapter.Configuration;
using DataLayer;
using SaaS.Tests.Records;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class CsvImportTests
	{
		/// <summary>
		/// Maps the CSV column Title to Subject and the CSV column State to Status, reading from
		/// the source object incidents.csv.
		/// </summary>
		private const string Mapping = "{\"SourceObjects\":[\"incidents.csv\"],\"FieldMapDefs\":[" +
			"{\"TargetField\":\"Subject\",\"SourceValueDef\":{\"Value\":\"Title\"}},{\"TargetField\":\"Status\",\"SourceValueDef\":{\"Value\":\"State\"}}]}";

		/// <summary>
		/// Returns the result of ScheduleNow and hands the new integration id back through the out
		/// parameter; by default it targets Incident with the Mapping above.
		/// </summary>
		private static string QueueRun(SaaS.WebUI.SessionContext session, string csv, out string integrationId, string target = "Incident", string mapping = Mapping)
		{
			string name = "CSV import " + Guid.NewGuid().ToString("N").Substring(0, 8);
			string connectionId = IntegrationController.createConnection(name, typeof(FileAdapterConnectionDef).FullName, null, null, null, null, false,
				"{\"Protocol\":\"upload\",\"FileType\":\"csv\"}", 1, null, session);
			// Checking that no file exists yet proves that the later positive check comes from
			// SaveUploadFile.
			Assert.False(IntegrationController.IsFileUploaded(connectionId, session));

			// what DataImportUpload does with the posted file
			IntegrationController.LockUploadFile(connectionId, session);
			// The CSV text is stored as UTF-8 bytes, following the lock taken just above.
			IntegrationController.SaveUploadFile(connectionId, Encoding.UTF8.GetBytes(csv), session, false);
			Assert.True(IntegrationController.IsFileUploaded(connectionId, session));

			// The target business object is passed as a TargetObject key/value entry in JSON, e.g.
			// [{"Key":"TargetObject","Value":"Incident"}].
			integrationId = IntegrationController.createIntegration(connectionId, "[{\"Key\":\"TargetObject\",\"Value\":\"" + target + "\"}]", "100", "0", mapping, name, 1, session);
			return IntegrationController.ScheduleNow(integrationId, session, "incidents.csv", name, false);
		}

		[Fact]
		public void AnUploadedCsvFileScheduledNowCreatesOneIncidentARow()
		{
			var session = RecordSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			string integrationId;
			// The first title is quoted because it contains a comma; a header line plus two data
			// rows should give two incidents.
			QueueRun(session, "Title,State\r\n\"Scanner jams, tray 1 " + tag + "\",Logged\r\nVPN drops " + tag + ",Active\r\n", out integrationId);

			// The status is read only after RunQueued has returned.
			IntegrationHostStandIn.IntegrationServiceStandIn.RunQueued(session);

			var status = IntegrationController.GetIntegrationStatus(integrationId, null, session);
			Assert.Equal("Completed", status.Status);
			// Two data rows with no failures yield the prefix "2 record(s) imported, 0 failed".
			Assert.StartsWith("2 record(s) imported, 0 failed", status.Message);
			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Subject", "Status");
				// The pattern "%" + tag matches subjects ending in this run's tag.
				query.AddWhere(r => r.tf["Subject"].Like("%" + tag));
				// Sorting makes the comparison independent of the order in which the rows were
				// inserted.
				var rows = query.Select(r => r.tf["Subject"].GetString() + "|" + r.tf["Status"].GetString()).OrderBy(s => s).ToList();
				Assert.Equal(new[] { "Scanner jams, tray 1 " + tag + "|Logged", "VPN drops " + tag + "|Active" }, rows);
			}
		}

		[Fact]
		public void ACsvFileImportsIntoAMemberObjectAndABadRowFailsAlone()
		{
			var session = RecordSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			string integrationId;
			QueueRun(session, "Host,State\r\nNB-Oslo-" + tag + ",Production\r\nNB-Rome-" + tag + ",Melted\r\n", out integrationId, "CI#Computer",
				"{\"SourceObjects\":[\"computers.csv\"],\"FieldMapDefs\":[{\"TargetField\":\"Name\",\"SourceValueDef\":{\"Value\":\"Host\"}},{\"TargetField\":\"Status\",\"SourceValueDef\":{\"Value\":\"State\"}}]}");

			IntegrationHostStandIn.IntegrationServiceStandIn.RunQueued(session);

			var status = IntegrationController.GetIntegrationStatus(integrationId, null, session);
			Assert.Equal("Completed", status.Status);
			// A failing row does not fail the run: the status stays Completed and the message
			// counts one import and one failure.
			Assert.StartsWith("1 record(s) imported, 1 failed: row 3:", status.Message);
			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("CI");
				query.AddFields("Name", "CIType");
				query.AddWhere(r => r.tf["Name"].Like("%" + tag));
				// Only the Oslo row exists afterwards, and its CIType is Computer, which comes
				// from the member part of the target.
				Assert.Equal(new[] { "NB-Oslo-" + tag + "|Computer" }, query.Select(r => r.tf["Name"].GetString() + "|" + r.tf["CIType"].GetString()).ToList());
			}
		}

		[Fact]
		public void AFileWithoutAMappedColumnFailsTheRun()
		{
			var session = RecordSession.Admin();
			string integrationId;
			// The file lacks the State column that Mapping reads, so the whole run fails instead
			// of single rows.
			QueueRun(session, "Title\r\nNo state column\r\n", out integrationId);

			IntegrationHostStandIn.IntegrationServiceStandIn.RunQueued(session);

			var status = IntegrationController.GetIntegrationStatus(integrationId, null, session);
			Assert.Equal("Failed", status.Status);
			Assert.Equal("The uploaded file has no column State.", status.Message);
		}
	}
}
