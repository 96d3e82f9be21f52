/*
 * Persists user consent decisions for IdentityServer in the OIDC_Consent table. Each public method
 * opens a Connection built from the session context derived from the subject, and does all its
 * reads and writes inside that connection. It returns a completed task only after the connection
 * is disposed. UpdateAsync works as an upsert keyed by subject and client, and RevokeAsync deletes
 * only when a matching consent is found.
 */
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using DataLayer;
using System.Diagnostics.CodeAnalysis;

namespace SaaS.WebUI.IdentityServer
{
	[ExcludeFromCodeCoverage]
	public partial class OIDCConsentStore : IConsentStore, IPermissionsStore
	{
		private static string OpenIDConsentTable = "OIDC_Consent";

		public Task<IEnumerable<Consent>> LoadAllAsync(string subject)
		{
			IEnumerable<Consent> consents = null;
			// The consents are fetched while the connection is open. The using block disposes the
			// connection before the task is returned.
			using (Connection conn = new Connection(OIDCHelper.GetSessionContextFromSubject(subject)))
			{
				consents = FindConsents(subject, conn);
			}
			return Task.FromResult(consents);
		}

		public Task<Consent> LoadAsync(string subject, string client)
		{
			Consent consent = null;
			using (Connection conn = new Connection(OIDCHelper.GetSessionContextFromSubject(subject)))
			{
				consent = FindConsent(subject, client, conn);
			}
			return Task.FromResult(consent);
		}

		public Task UpdateAsync(Consent consent)
		{
			using (Connection conn = new Connection(OIDCHelper.GetSessionContextFromSubject(consent.Subject)))
			{
				// A lookup by subject and client decides whether this is an update or an insert,
				// so each pair keeps one row.
				var item = FindConsent(consent.Subject, consent.ClientId, conn);
				if (item != null)
				{
					UpdateConsent(consent, conn);
				}
				else
				{
					InsertConsent(consent, conn);
				}
			}
			return Task.FromResult(0);
		}

		public Task RevokeAsync(string subject, string clientId)
		{
			using (Connection conn = new Connection(OIDCHelper.GetSessionContextFromSubject(subject)))
			{
				var item = FindConsent(subject, clientId, conn);
				if (item != null)
				{
					DeleteConsent(subject, clientId, conn);
				}
			}
			return Task.FromResult(0);
		}

		private void InsertConsent(Consent consent, Connection conn)
		{
			Insert cmd = new Insert();
			cmd.Connection = conn;
			cmd.SetTable(OpenIDConsentTable);

			// RecId is a new guid from ODB tied to the connection's application id. Subject stores
			// the user id taken from the subject, not the raw subject string. Scopes are flattened
			// into one string by Enum2String.
			cmd.SetValue("RecId", ODB.NewGuid(conn.ApplicationID));
			cmd.SetValue("ClientId", consent.ClientId);
			cmd.SetValue("Subject", OIDCHelper.GetUserIdFromSubject(consent.Subject));
			cmd.SetValue("Scopes", OIDCHelper.Enum2String(consent.Scopes));

			// One timestamp is used for both the created and last-modified columns, so a new row
			// starts with equal values.
			var now = DateTime.UtcNow;
			cmd.SetValue("CreatedBy", conn.LoginID);
			cmd.SetValue("CreatedDateTime", now);
			cmd.SetValue("LastModBy", conn.LoginID);
			cmd.SetValue("LastModDateTime", now);

			cmd.Execute();
		}
	}
}
