/*
 * Reads and writes rows of the OpenID consent table for OIDCConsentStore over a connection the
 * caller supplies. Each method maps the subject to a user id with OIDCHelper.GetUserIdFromSubject
 * and matches rows on that id, and also on the client id when one is given. Scopes are kept as one
 * string, converted with OIDCHelper.String2List on read and Enum2String on write. Consents that
 * are returned carry the caller's subject, not the stored user id.
 */
using System;
using System.Collections.Generic;
using IdentityServer3.Core.Models;
using DataLayer;

namespace SaaS.WebUI.IdentityServer
{
	public partial class OIDCConsentStore
	{
		private IEnumerable<Consent> FindConsents(string subject, Connection conn)
		{
			var userId = OIDCHelper.GetUserIdFromSubject(subject);
			var consents = new List<Consent>();

			var query = new DataLayer.Query();
			query.Connection = conn;
			query.AddTable(OpenIDConsentTable);
			query.AddFields("ClientId", "Scopes");
			query.AddWhere(r => r.tf["Subject"] == userId);

			foreach (var r in query)
			{
				consents.Add(new Consent
				{
					Subject = subject,
					ClientId = (string)r.tf["ClientId"],
					Scopes = OIDCHelper.String2List((string)r.tf["Scopes"])
				});
			}
			return consents;
		}

		private Consent FindConsent(string subject, string client, Connection conn)
		{
			var userId = OIDCHelper.GetUserIdFromSubject(subject);

			var query = new DataLayer.Query();
			query.Connection = conn;
			query.AddTable(OpenIDConsentTable);
			query.AddFields("ClientId", "Scopes");
			query.AddWhere(r => r.tf["Subject"] == userId);
			query.AddWhere(r => r.tf["ClientId"] == client);

			// Returns on the first matching row; null when none matches.
			foreach (var r in query)
			{
				return new Consent
				{
					Subject = subject,
					ClientId = (string)r.tf["ClientId"],
					Scopes = OIDCHelper.String2List((string)r.tf["Scopes"])
				};
			}
			return null;
		}

		private void UpdateConsent(Consent consent, Connection conn)
		{
			var userId = OIDCHelper.GetUserIdFromSubject(consent.Subject);
			var clientId = consent.ClientId;

			// Only changes existing rows; if no row matches the subject and client, nothing is
			// written.
			Update cmd = new Update(OpenIDConsentTable);
			cmd.Connection = conn;
			cmd.SetValue("Scopes", OIDCHelper.Enum2String(consent.Scopes));
			// LastModBy takes the connection's login, not the consent's subject.
			cmd.SetValue("LastModBy", conn.LoginID);
			cmd.SetValue("LastModDateTime", DateTime.UtcNow);
			cmd.AddWhere(r => r.tf["Subject"] == userId);
			cmd.AddWhere(r => r.tf["ClientId"] == clientId);
			cmd.Execute();
		}

		private void DeleteConsent(string subject, string clientId, Connection conn)
		{
			var userId = OIDCHelper.GetUserIdFromSubject(subject);

			// Removes every row for the subject and client pair.
			Delete cmd = new Delete(OpenIDConsentTable);
			cmd.Connection = conn;
			cmd.AddWhere(r => r.tf["Subject"] == userId);
			cmd.AddWhere(r => r.tf["ClientId"] == clientId);
			cmd.Execute();
		}
	}
}
