/*
 * Runs server-side operations inside simulated System.Web requests. Generic bulk-upload pipelines
 * create and then update Incident records from uploaded CSV bytes, and a location validation must
 * reuse a stored password only for its own location. A script host synchronization creates
 * Manufacturer records, and form and grid thumbnails are made and pictures fitted. Each test sets
 * HttpContext.Current for the calls that need it and clears it in a finally block, so later code
 * on the thread sees no stale request. Command timeouts are set before any request is created,
 * because the request hides the application configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.GenericBulkUpload;
using SaaS.WebUI.ThumbnailGenerator;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using Xunit;

namespace SaaS.Tests.Operations
{
	// generic bulk upload: a saved pipeline run on an uploaded CSV (AdminUI/handlers/GenericBulkUpload.asmx calls ExecutePipeline(recId, data))
	public class BulkUploadPipelineTests
	{
		[Fact]
		public void APipelineRunOnACsvCreatesItsRecordsThenUpdatesThemByTheKeyField()
		{
			var session = SignedInAdmin();
			var controller = new GenericBulkUploadController(session);
			string tag = "GBU " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// MappingConfiguration maps CSV columns to Incident fields, one per line. The leading
			// * marks Subject, the field the second run uses to find the record it updates.
			var pipeline = controller.SavePipeline(new PipelineResult
			{
				Name = tag, LocationType = "Manual", TimeZone = "UTC", MappingName = "Incidents", MappingTargetObject = "Incident#",
				MappingConfiguration = "*Subject=Subject\nStatus=Status", DataProcessorName = "csv", DataProcessorType = "CsvOdbc"
			}, false);

			InTheUploadRequest(() =>
			{
				// Manual pipelines run only on an uploaded file: "Execute" (fetch from the location) is refused
				Assert.Contains("Manual download types", Assert.ThrowsAny<Exception>(() => controller.ExecutePipeline(pipeline.RecId)).Message);

				// The first upload creates two incidents. The quoted second subject holds a comma,
				// which must stay part of the value. The second upload changes only the status of
				// the "one" incident.
				controller.ExecutePipeline(pipeline.RecId, Encoding.UTF8.GetBytes($"Subject,Status\n{tag} one,Logged\n\"{tag}, two\",Active\n"));
				controller.ExecutePipeline(pipeline.RecId, Encoding.UTF8.GetBytes($"Subject,Status\n{tag} one,Active\n"));
			});

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Subject", "Status");
				query.AddWhere(r => r.tf["Subject"].Like(tag + "%"));
				// Both rows end Active: "one" through the second run's update, "two" from its
				// first upload. The rows are sorted so the assert does not depend on the select's
				// order.
				var rows = query.Select(r => r.tf["Subject"].FetchString() + "|" + r.tf["Status"].FetchString()).ToList().OrderBy(s => s);
				Assert.Equal(new[] { tag + " one|Active", tag + ", two|Active" }, rows);
			}
			// History is looked up by the pipeline's name, the tag. The two runs with data give a
			// total of 2, so the refused Execute adds none. The total is read through reflection
			// because LoadPipelineHistory returns a plain object.
			object history = controller.LoadPipelineHistory(tag, null, null, null, 0, 10);
			Assert.Equal(2, history.GetType().GetProperty("total").GetValue(history));
		}

		// a key of a case-sensitive and a case-insensitive field: the second run finds the record by both and updates it
		[Fact]
		public void AKeyWithACaseSensitiveAndACaseInsensitiveFieldUpdatesTheRecordItFinds()
		{
			var session = SignedInAdmin();
			var controller = new GenericBulkUploadController(session);
			string tag = "GBU " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Subject and Status together form the key, with Subject compared case-sensitively.
			// Only Symptom differs between the two runs, so a single row holding "second" shows
			// the second run updated the record instead of adding one.
			var pipeline = controller.SavePipeline(new PipelineResult
			{
				Name = tag, LocationType = "Manual", TimeZone = "UTC", MappingName = "Incidents", MappingTargetObject = "Incident#",
				MappingConfiguration = "<Mapping><Field Source=\"Subject\" Target=\"Subject\" Key=\"true\" CaseSensitive=\"true\" />"
					+ "<Field Source=\"Status\" Target=\"Status\" Key=\"true\" /><Field Source=\"Symptom\" Target=\"Symptom\" /></Mapping>",
				DataProcessorName = "csv", DataProcessorType = "CsvOdbc"
			}, false);

			InTheUploadRequest(() =>
			{
				controller.ExecutePipeline(pipeline.RecId, Encoding.UTF8.GetBytes($"Subject,Status,Symptom\n{tag},Logged,first\n"));
				controller.ExecutePipeline(pipeline.RecId, Encoding.UTF8.GetBytes($"Subject,Status,Symptom\n{tag},Logged,second\n"));
			});

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Symptom");
				query.AddWhere(r => r.tf["Subject"] == (DataValue)tag);
				Assert.Equal(new[] { "second" }, query.Select(r => r.tf["Symptom"].FetchString()).ToList());
			}
		}

		// GenericBulkUpload.asmx ValidateLocation of a saved pipeline with a blank password takes the stored password for its stored location only
		[Fact]
		public void AValidationOfAnotherLocationDoesNotTakeTheStoredPassword()
		{
			var session = SignedInAdmin();
			// A Web pipeline saved with password pw for stored.csv.
			var pipeline = new GenericBulkUploadController(session).SavePipeline(new PipelineResult
			{
				Name = "GBU " + Guid.NewGuid().ToString("N").Substring(0, 8), LocationType = "Web", Location = "http://127.0.0.1:1/stored.csv", Username = "gbu", Password = "pw",
				TimeZone = "UTC", MappingName = "Incidents", MappingTargetObject = "Incident#", MappingConfiguration = "*Subject=Subject", DataProcessorName = "csv", DataProcessorType = "CsvOdbc"
			}, false);
			// Both objects leave Password blank and differ only in Location, so only a location
			// match can bring in the stored password.
			var stored = new PipelineResult { RecId = pipeline.RecId, LocationType = "Web", Location = "http://127.0.0.1:1/stored.csv", Username = "gbu" };
			var other = new PipelineResult { RecId = pipeline.RecId, LocationType = "Web", Location = "http://127.0.0.1:1/other.csv", Username = "gbu" };

			Command.SetThreadLevelCommandTimeout(60);
			// The service call runs in a request that carries the session token, role and session
			// context items.
			var context = SystemWebContext.Create("http://localhost/AdminUI/services/GenericBulkUpload.asmx/ValidateLocation", "", new StringWriter());
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			HttpContext.Current = context;
			try
			{
				// Both validations throw. The test only checks which password each object is left
				// with.
				Assert.ThrowsAny<Exception>(() => new SaaS.WebUI.Services.GenericBulkUpload().ValidateLocation(stored, false));
				Assert.ThrowsAny<Exception>(() => new SaaS.WebUI.Services.GenericBulkUpload().ValidateLocation(other, false));
			}
			finally
			{
				HttpContext.Current = null;
			}
			// The stored password was filled in for the matching location, and the request for
			// another URL is left without it.
			Assert.Equal("pw", stored.Password);
			Assert.Null(other.Password);
		}

		// the start's farm management (Global.Application_Start) and a signed-in Admin, whose session key the pipeline's record saves validate
		static SaaS.WebUI.SessionContext SignedInAdmin()
		{
			// Installs the FarmServer type as the management implementation. It is found by name
			// and created through reflection with non-public constructors allowed.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// Authenticates Admin for the test tenant, sets the Admin role on that session key,
			// and validates the resulting key to build the session context.
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", AdminSession.TenantId, "0", null).SessionKey;
			key = new SaaS.WebUI.Services.IPCMServiceController(AdminSession.Admin()).SetRoleForUserSession(key, AdminSession.TenantId, "Admin");
			return new SaaS.WebUI.SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(key, true, null));
		}

		// the pipeline runs within GenericBulkUpload.asmx's request
		static void InTheUploadRequest(Action run)
		{
			Command.SetThreadLevelCommandTimeout(60); // read before the System.Web request hides App.config (SystemWebContext)
			// A fresh request on the upload handler's URL. It is cleared afterwards even when run
			// throws.
			HttpContext.Current = SystemWebContext.Create("http://localhost/AdminUI/handlers/GenericBulkUpload.asmx", "", new StringWriter());
			try
			{
				run();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}
	}

	// the script host API (ScriptActionHostAPI.asmx SynchronizeDataAsync): the script's work is queued with the host, or run on a task
	// where the host can't queue it (Mono's xsp, a test), and awaited for at most the given seconds
	public class ScriptHostSynchronizeTests
	{
		[Fact]
		public void AnAsynchronousSynchronizationRunsItsScriptAndReportsAMissingScript()
		{
			var session = AdminSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			// The script splits args.Names on commas, trims each name and appends the login id.
			// With Names "Initech x, Hooli x" and login Admin, it returns Manufacturer values
			// "Initech x-Admin" and "Hooli x-Admin".
			string script = "(args.Names || '').split(',').map(function (n) { return { Manufacturer: n.trim() + '-' + heatContext.LoginId }; })";
			// Creates a connection of the external BO web adapter type, then an integration on it
			// holding the script and its target object. The returned id is the script id handed to
			// the host.
			string connectionId = SaaS.WebUI.Services.IntegrationController.createConnection("Async vendors " + tag, "BrideRa.Integration.Adapter.Connection.ExternalBOWebAdapterConnectionDef", "", "", "", "", false, "{}", 1, "", session);
			string scriptId = SaaS.WebUI.Services.IntegrationController.createIntegration(connectionId,
				Newtonsoft.Json.JsonConvert.SerializeObject(new { Script = script, TargetObject = "Manufacturer#" }), "100", "0", "{}", "Manufacturer", 1, session);

			// Waits at most 10 seconds for the script's work, after which the query below must
			// find both manufacturers.
			SaaS.WebUI.ServiceAPI.ScriptHost.SynchronizeDataAsync(session, scriptId, new System.Collections.Generic.Dictionary<string, object> { { "Names", "Initech " + tag + ", Hooli " + tag } }, 10);

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Manufacturer");
				query.AddFields("Manufacturer");
				query.AddWhere(r => r.tf["Manufacturer"].Like("%" + tag + "%"));
				Assert.Equal(new[] { "Hooli " + tag + "-Admin", "Initech " + tag + "-Admin" }, query.Select(r => r.tf["Manufacturer"].FetchString()).ToList().OrderBy(m => m));
			}
			// An unknown script id fails. The "script not found" message sits two InnerException
			// levels below the exception that is thrown.
			var missing = Assert.ThrowsAny<Exception>(() => SaaS.WebUI.ServiceAPI.ScriptHost.SynchronizeDataAsync(session, "NoSuchScript", null, 10));
			Assert.Contains("script not found", missing.InnerException.InnerException.Message);
		}
	}

	// thumbnails (ThumbManager.asmx ProcessThumb, Handlers/Thumbnail.ashx): the renderer utility in bin/ (its stand-in,
	// stubs/CommandLineThumbTaker) stores the picture of the form for the metadata revision, which is then read, not taken again
	public class FormThumbnailTests
	{
		[Fact]
		public void AFormsThumbnailIsTakenOnceForItsRevisionAndThenRead()
		{
			var session = AdminSession.Admin();
			// Every stored thumbnail is deleted first. The first GetThumbnail then has to take a
			// new picture, and the single row checked at the end is its own.
			using (var connection = new Connection(session))
				new Delete("FRS_data_thumbs") { Connection = connection }.Execute();
			// a request of the application in the web root, where the utility is deployed (bin/), as the host makes it;
			// the configuration is read before the System.Web request hides App.config (SystemWebContext)
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the output folder until a folder holds 001_SaaSWebUI, whose src is the
			// web root. If no ancestor holds it, root becomes null and the loop throws.
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			string webRoot = Path.Combine(root.FullName, "001_SaaSWebUI", "src");
			Command.SetThreadLevelCommandTimeout(60);
			// The created context is discarded. The call is made before the app path data below is
			// set.
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			// The app path and virtual path let the SimpleWorkerRequest map
			// Services/ThumbManager.asmx into the web root. Both are reset to null in the finally
			// block.
			AppDomain.CurrentDomain.SetData(".appPath", webRoot);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("Services/ThumbManager.asmx", "", new StringWriter()));
			byte[] first, second;
			try
			{
				// Two identical requests for the same form. The second one must return the stored
				// bytes.
				first = ThumbnailManager.Instance.GetThumbnail(new FormThumbGenerator("Incident#", "Incident.Form"), AdminSession.TenantId, session);
				second = ThumbnailManager.Instance.GetThumbnail(new FormThumbGenerator("Incident#", "Incident.Form"), AdminSession.TenantId, session);
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// The picture taken is 1024 by 768. Afterwards exactly one row with the form's request
			// info exists, so the second call stored nothing new.
			using (var image = System.Drawing.Image.FromStream(new MemoryStream(first)))
				Assert.Equal(new System.Drawing.Size(1024, 768), image.Size);
			Assert.Equal(first, second);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("FRS_data_thumbs");
				query.AddFields("RequestInfo");
				Assert.Equal(new[] { "Form:Incident#:Incident.Form" }, query.Select(r => r.tf["RequestInfo"].FetchString()).ToList());
			}
		}

		// the grid renderer's definition (GridRenderer.aspx): sample rows of the grid's fields, a validated field's values from its list
		[Fact]
		public void AGridsThumbnailHoldsSampleRowsOfItsFields()
		{
			var session = AdminSession.Admin();
			// Asks for the Incident.Grid definition with 3 sample rows.
			var definition = Newtonsoft.Json.Linq.JObject.Parse(GridThumbGenerator.GetGridDefinition(session, "Incident.Grid", 3));

			Assert.Equal(3, (int)definition["total"]);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_status");
				query.AddFields("Status");
				var statuses = query.Select(r => r.tf["Status"].FetchString()).ToList();
				// Each sample row must hold at least one value from the Frs_status list, the
				// values a validated field draws from.
				Assert.All(definition["rows"], row => Assert.Contains(((Newtonsoft.Json.Linq.JObject)row).PropertyValues().Select(v => (string)v), v => statuses.Contains(v)));
			}
		}

		// Handlers/Thumbnail.ashx fits the picture into the size that the request asks for (ZoomType=FitToMaxSize)
		[Fact]
		public void APictureFittedIntoASizeUnderAHundredthOfItsOwnIsStillMade()
		{
			byte[] png;
			// A 1024 by 768 PNG fitted into 8 by 6 is scaled to 8/1024 and 6/768 of its sides,
			// both under a hundredth. The result must still be at least one pixel each way.
			using (var bitmap = new System.Drawing.Bitmap(1024, 768))
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				png = stream.ToArray();
			}
			// ZoomInfo reads ZoomType, MaxWidth and MaxHeight from the request's query string.
			var zoom = new ZoomInfo(SystemWebContext.Create("http://localhost/Handlers/Thumbnail.ashx", "ZoomType=FitToMaxSize&MaxWidth=8&MaxHeight=6", new StringWriter()).Request);

			using (var fitted = System.Drawing.Image.FromStream(new MemoryStream(Zoomer.ApplyZoom(png, zoom))))
			{
				Assert.InRange(fitted.Width, 1, 8);
				Assert.InRange(fitted.Height, 1, 6);
			}
		}
	}
}
