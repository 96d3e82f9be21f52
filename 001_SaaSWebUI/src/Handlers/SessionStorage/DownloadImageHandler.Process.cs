/*
 * Serves a session-stored binary by id. It looks up the blob row that matches both the id and the
 * caller's session id, then writes that row's bytes with its stored content type.
 */
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.handlers.SessionStorage
{
	public partial class DownloadImageHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			var id = context.Request.QueryString["id"];
			if (string.IsNullOrEmpty(id))
			{
				// A missing or empty id answers 400 without a database call.
				context.Response.StatusCode = 400;
				return;
			}

			var sessionContext = new SessionContext(ContextConverter.Convert(context));
			var sessionId = sessionContext.SessionId();
			string contentType = null;
			byte[] data = null;

			using (var conn = new Connection(sessionContext))
			using (var query = new Query())
			{
				query.Connection = conn;
				query.AddTable("Frs_ops_session_blob_storage");
				query.AddField("Type");
				query.AddField("Data");
				// Because the query also matches on the session id, a row stored under another
				// session is not found.
				query.AddWhere(r => r.tf["Id"] == id && r.tf["SessionId"] == sessionId);
				var row = query.Select(r => new { Type = r.tf["Type"].FetchString(), Data = r.tf["Data"].GetValue() as byte[] }).FirstOrDefault();
				if (row != null)
				{
					contentType = row.Type;
					data = row.Data;
				}
			}

			// No matching row, or a Data value that is not a byte array, answers 404.
			if (data == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			context.Response.ContentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
			context.Response.BinaryWrite(data);
		}
	}
}
