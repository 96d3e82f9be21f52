/*
 * Checks the ticket classification helper's service and category lists over seeded incidents, and
 * the JWT builder that reads the tenant's stored access token. The first test inserts two
 * incidents, reads the lists, then deletes every Network incident before asserting. The second
 * stores an empty token and expects Not Authorized, then stores a token and expects it back. It
 * clears the token and the request context again in a finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using BrideRa.Integration.Adapter.Manager;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.Tests.DataLayer;
using SaaS.WebUI;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.Services.Utilities;
using Xunit;

namespace SaaS.Tests.Search
{
	// ticket classification (no HTTP action in TicketClassificationController): the services and categories that the
	// tickets hold, which classification may suggest; the token that AdminAPI.GetNeuronsField sends to the Neurons fields API
	public class TicketClassificationListTests
	{
		/// <summary>
		/// Registration id under which every token of the second test is stored and cleared.
		/// </summary>
		private const string Registration = "38E0000000000000000000000000E001";

		[Fact]
		public void TheTicketsServicesAndCategoriesComeOnceEachInOrder()
		{
			var context = new SeedSession("Admin", "Admin");
			using (var connection = new Connection(context))
			{
				// The second row has an empty category, which the category list leaves out.
				foreach (var values in new[] { new[] { "Network", "Access" }, new[] { "Network", "" } })
				{
					var incident = new Insert("Incident") { Connection = connection };
					incident.SetValue("RecId", ODB.NewGuid());
					incident.SetValue("Service", values[0]);
					incident.SetValue("Category", values[1]);
					incident.Execute();
				}
			}
			var helper = new TicketClassificationHelper();

			var services = helper.getServiceList(context);
			var categories = helper.getCategoryList(context);

			using (var connection = new Connection(context))
			{
				var delete = new Delete("Incident") { Connection = connection };
				// Deleting by service removes both inserted rows before the assertions run, so a
				// failed assertion leaves none behind.
				delete.AddWhere(r => r.tf["Service"] == "Network");
				delete.Execute();
			}
			// Services come sorted and once each: the two inserted Network rows give a single
			// Network alongside Desktop Support.
			Assert.Equal(new[] { "Desktop Support", "Network" }, services);
			// The first row adds Access; the empty category of the second row does not appear.
			Assert.Equal(new[] { "Access", "Hardware" }, categories);
		}

		[Fact]
		public void TheNeuronsFieldsTokenIsTheTenantsStoredNeuronsTokenAndWithoutOneNotAuthorized()
		{
			var session = AdminSession.Admin();
			var tokens = TokenRequestManagerBase.GetInstance(session.ApplicationID());
			// The token's payload holds a client id and an expiry one hour from now, between a
			// fixed header and a literal sig segment.
			string jwt = "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"client_id\":\"ism-onprem\",\"exp\":"
				+ DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "}")).TrimEnd('=') + ".sig";
			// Stores an empty token response first, so the test starts with no access token for
			// the tenant.
			tokens.UpdateTokenDataToEncrypted(new NeuronsAccessTokenResponse(), Registration);
			// the settings that the token's query reads are read before the System.Web request hides App.config (SystemWebContext)
			Command.SetThreadLevelCommandTimeout(60);
			// With nothing stored, the lookup answers a null access token.
			Assert.Null(tokens.GetAccessTokenAsync(session.ApplicationID(), false, false).Result.access_token);
			// The builder runs as the AdminAPI fields request, with the admin session in the
			// request items.
			HttpContext.Current = SystemWebContext.Create("http://localhost/services/AdminAPI.asmx/GetNeuronsField", "", new StringWriter());
			HttpContext.Current.Items[ContextConst.SessionContext] = session;
			var builder = new JwtTokenBuilder(new SaaS.WebUI.Services.Integration());
			try
			{
				// With no token stored, the builder answers the text Not Authorized instead of
				// throwing.
				Assert.Equal("Not Authorized", builder.Build<string>());
				tokens.UpdateTokenDataToEncrypted(new NeuronsAccessTokenResponse { access_token = jwt, refresh_token = "r-tc" }, Registration);
				// Once the token is stored, the builder answers exactly that JWT.
				Assert.Equal(jwt, builder.Build<string>());
			}
			finally
			{
				HttpContext.Current = null;
				// Clears the context and the stored token even when an assertion fails, so other
				// tests start without a token.
				tokens.UpdateTokenDataToEncrypted(new NeuronsAccessTokenResponse(), Registration);
			}
		}
	}
}
