using System;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.OpenId;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace SaaS.Tests.Sso
{
	public class OpenIdSignInRequestTests
	{
		[Fact]
		public void RequestAsksTheProviderForTheUsersIdentifierAndReturnsToTheOpenIdHandler()
		{
			var context = new DefaultHttpContext();
			context.Request.Scheme = "http";
			context.Request.Host = new HostString("localhost");
			// The SsoLogin carries the claimed identifier and the provider name; the first
			// argument, localhost, comes back as the appId in the expected return_to address.
			var p = new SsoLoginParameters("localhost", 0, "Etc/UTC", "/", null, new SsoLogin("http://op.test/id/user1", "TestOpenId"), "/Login.aspx", false, null, false, false);

			string url = OpenIdProvider.Instance.RedirectToProviderPage(new OpenIdProviderRecord { Name = "TestOpenId", Url = "http://op.test/openid" }, p, "s1",
				new HEAT.Legacy.Authentication.Sso.Logging.DebugErrorLogImpl(), context);

			Assert.StartsWith("http://op.test/openid?openid.ns=", url);
			Assert.Contains("openid.mode=checkid_setup", url);
			Assert.Contains("openid.claimed_id=" + Uri.EscapeDataString("http://op.test/id/user1"), url);
			// The expected return_to is the scheme and host set on the request above, the handler
			// path, and the appId, so changing any of them changes this value.
			Assert.Contains("openid.return_to=" + Uri.EscapeDataString("http://localhost/Handlers/Sso/OpenIdAuthenticationResultHandler.ashx?appId=localhost"), url);

			// without the user's identifier the user chooses the identity at the provider
			var anonymous = new SsoLoginParameters("localhost", 0, "Etc/UTC", "/", null, new SsoLogin(null, "TestOpenId"), "/Login.aspx", false, null, false, false);
			url = OpenIdProvider.Instance.RedirectToProviderPage(new OpenIdProviderRecord { Name = "TestOpenId", Url = "http://op.test/openid" }, anonymous, "s2",
				new HEAT.Legacy.Authentication.Sso.Logging.DebugErrorLogImpl(), context);
			Assert.Contains("openid.claimed_id=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select"), url);
		}

		[Fact]
		public void RefusedOpenIdSignInReturnsToTheLocalPageOnlyAndRefusesAForeignOne()
		{
			// The first return URL is site-relative; the second begins with // and so names
			// another host, which the handler must replace with /Login.aspx.
			foreach (var returnUrl in new[] { "/SelfService/Default.aspx", "//evil.test/x" })
			{
				// The return URL is base64 of its UTF-8 text and then escaped, because base64 can
				// contain +, / and =; openid.mode=id_res comes with no other openid fields, so the
				// handler ends on its refusal path.
				string query = "appId=localhost&providerName=TestOpenId&openid.mode=id_res&returnUrl=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(returnUrl)));
				var context = SystemWebContext.Create("http://localhost/Handlers/Sso/OpenIdAuthenticationResultHandler.ashx", query, new System.IO.StringWriter());
				var core = new DefaultHttpContext();
				core.Request.Scheme = "http";
				core.Request.Host = new HostString("localhost");
				core.Request.QueryString = new QueryString("?" + query);
				context.Items["__SaaS.CoreHttpContext"] = core; // the request as ContextConverter gives it to the handler
				new SaaS.WebUI.Handlers.Sso.OpenIdAuthenticationResultHandler().ProcessRequest(context);

				// Only the prefix up to ?message= is checked, so the message text itself can
				// change without breaking the test.
				Assert.StartsWith((returnUrl.StartsWith("//") ? "/Login.aspx" : returnUrl) + "?message=", context.Response.RedirectLocation);
			}
		}
	}
}
