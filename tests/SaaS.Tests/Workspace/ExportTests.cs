/*
 * Exports grids through ExportToExcel, directly and through ExportToExcelHandler. A fake web
 * context carries the grid name and output type in its query string and captures the written
 * output. An unknown grid throws an ArgumentException; through the asynchronous handler, that
 * exception comes out of EndProcessRequest.
 */
using System;
using System.IO;
using SaaS.WebUI;
using SaaS.WebUI.Handlers;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class ExportTests
	{
		[Fact]
		public void TheIncidentGridIsExportedAsCsvUnderItsColumnHeaders()
		{
			var session = WorkspaceSession.Admin();
			var output = new StringWriter();
			var context = SystemWebContext.Create("http://localhost/Handlers/ExportToExcelHandler.ashx", "gridDefName=Incident.Grid&OutputType=CSV", output);

			ExportToExcel.WriteReport(context, session, "incidents.csv", ExportType.CSV);

			// Rows end in CRLF; empty entries, such as one after the last line break, are dropped.
			string[] lines = output.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal("Incident Number,Subject,Status,Priority,Owner,Created On", lines[0]);
			// The seeded incident 10001 appears with its number and subject as the first two
			// fields.
			Assert.Contains(lines, l => l.StartsWith("10001,Printer on floor 2 does not print,", StringComparison.Ordinal));
		}

		[Fact]
		public void AnExportOfAGridThatDoesNotExistFails()
		{
			var session = WorkspaceSession.Admin();
			var context = SystemWebContext.Create("http://localhost/Handlers/ExportToExcelHandler.ashx", "gridDefName=NoSuch.Grid&OutputType=CSV", new StringWriter());

			Assert.Throws<ArgumentException>(() => ExportToExcel.WriteReport(context, session, "none.csv", ExportType.CSV));
		}

		[Fact]
		public void TheHandlersExportOfAGridThatDoesNotExistEndsInItsError()
		{
			var session = WorkspaceSession.Admin();
			var context = SystemWebContext.Create("http://localhost/Handlers/ExportToExcelHandler.ashx", "gridDefName=NoSuch.Grid&OutputType=CSV", new StringWriter());
			// The handler takes its session from the request's Items rather than as an argument.
			context.Items[ContextConst.SessionContext] = session;
			var handler = new ExportToExcelHandler();

			IAsyncResult result = handler.BeginProcessRequest(context, null, null);
			// The wait's result is not checked; EndProcessRequest below gets the outcome.
			result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60));

			// The failure raised during the asynchronous work is thrown again when the request is
			// ended.
			Assert.Throws<ArgumentException>(() => handler.EndProcessRequest(result));
		}
	}
}
