// Stands in for the AI ITSM summarization service that the program calls at <server>/AIITSM/api/summarization/
// KnowledgeArticlev1/<incident number> (KnowledgeBaseRepo.CreateKnowledgeRecord) with the session key as Authorization,
// which is a separate server not part of this program. Like that service it reads the incident of the caller's tenant and
// answers a knowledge article draft as JSON: title (the subject), description (symptom and resolution) and keywords (the
// incident's most frequent longer words). web.config names this module, which answers the requests under that path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DataLayer;
using Newtonsoft.Json;

namespace AIITSMStandIn
{
	public class SummarizationModule : IHttpModule
	{
		public const string PathPrefix = "/AIITSM/api/summarization/";

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					ProcessRequest(context);
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void ProcessRequest(HttpContext context)
		{
			context.Response.ContentType = "application/json";
			var session = new SaaS.WebUI.RestAPI.Odata.DataSource.DataSourceProvider().GetSessionContext(context.Request.Headers["Authorization"]);
			if (session == null)
			{
				Answer(context, 401, new { message = "Invalid session key" });
				return;
			}
			string number = context.Request.Path.TrimEnd('/').Split('/').Last();
			if (!int.TryParse(number, out int incidentNumber))
			{
				Answer(context, 400, new { message = "Invalid incident number: " + number });
				return;
			}
			var incident = ReadIncident(session, incidentNumber);
			if (incident == null)
			{
				Answer(context, 404, new { message = "No incident " + incidentNumber });
				return;
			}
			Answer(context, 200, Summarize(incident["Subject"], incident["Symptom"], incident["Resolution"]));
		}

		internal static Dictionary<string, string> ReadIncident(ISessionContext session, int incidentNumber)
		{
			var query = new ObjectQuery(session);
			var table = query.AddTable("Incident#");
			query.AddFields(table.TableKey, "Subject", "Symptom", "Resolution");
			query.AddWhere(r => r.of[table.TableKey, "IncidentNumber"] == incidentNumber);
			using (var connection = new Connection(session))
			{
				query.Connection = connection;
				foreach (Record r in query)
				{
					return new[] { "Subject", "Symptom", "Resolution" }.ToDictionary(f => f, f => r.of[table.TableKey, f].GetString());
				}
			}
			return null;
		}

		internal static Dictionary<string, string> Summarize(string subject, string symptom, string resolution)
		{
			string description = string.Join(Environment.NewLine, new[] { symptom, string.IsNullOrWhiteSpace(resolution) ? null : "Resolution: " + resolution }.Where(s => !string.IsNullOrWhiteSpace(s)));
			var keywords = Regex.Matches((subject + " " + symptom + " " + resolution).ToLowerInvariant(), @"[a-z][a-z0-9\-]{3,}").Cast<Match>()
				.GroupBy(m => m.Value).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(5).Select(g => g.Key);
			return new Dictionary<string, string>
			{
				{ "title", subject ?? string.Empty },
				{ "description", description },
				{ "keywords", string.Join(",", keywords) }
			};
		}

		private static void Answer(HttpContext context, int status, object body)
		{
			context.Response.StatusCode = status;
			context.Response.Write(JsonConvert.SerializeObject(body));
		}
	}
}
