/*
 * Serves stored XML validation results as a downloaded file to users allowed to run admin tools.
 * It sends the run named by the request, or the newest one when none is named.
 */
using System;
using System.Linq;
using System.Web;
using DataLayer;
using DataLayer.Security;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.handlers
{
	public partial class DownloadValidationReportHandler
	{
		private const string ResultsTable = "Bradalin_ops_validation_results";

		public void ProcessRequest(HttpContext context)
		{
			var coreContext = ContextConverter.Convert(context);
			var request = new CurrentRequest(coreContext?.Request);
			var sessionContext = request.SessionContext;
			// An unauthorized request, a missing session or a missing admin-tool right all end in
			// 403 with an empty body.
			if (!request.IsAuthorized || sessionContext == null || !Authorization.CanRunAdminTool(sessionContext))
			{
				context.Response.StatusCode = 403;
				return;
			}

			// "recId" wins over "id". Without either, no filter is added and every stored run is
			// read.
			var recId = context.Request.QueryString["recId"] ?? context.Request.QueryString["id"];
			string results;
			using (var conn = new Connection(sessionContext))
			using (var query = new Query())
			{
				query.Connection = conn;
				query.AddTable(ResultsTable);
				query.AddField("RecId");
				query.AddField("ValidationDate");
				query.AddField("Results");
				if (!string.IsNullOrEmpty(recId))
				{
					query.AddWhere(r => r.tf["RecId"] == recId);
				}

				// Of the rows read, the one with the latest ValidationDate supplies the Results
				// text.
				results = query
					.Select(r => new { Date = r.tf["ValidationDate"].FetchDateTime(), Results = r.tf["Results"].FetchString() })
					.OrderByDescending(r => r.Date)
					.Select(r => r.Results)
					.FirstOrDefault();
			}

			// 404 is returned when no row was found or the chosen row has no Results.
			if (results == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			context.Response.ContentType = "text/xml";
			// The browser is told to save the response as ValidationReport.xml instead of showing
			// it.
			context.Response.AddHeader("Content-Disposition", "attachment; filename=\"ValidationReport.xml\"");
			context.Response.Write(results);
		}
	}
}
