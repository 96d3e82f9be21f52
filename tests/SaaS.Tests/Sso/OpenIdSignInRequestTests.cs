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
			var p = new SsoLoginParameters("localhost", 0, "Etc/UTC", "/", null, new SsoLogin("http://op.test/id/user1", "TestOpenId"), "/Login.aspx", false, null, false, false);

			string url = OpenIdProvider.Instance.RedirectToProviderPage(new OpenIdProviderRecord { Name = "TestOpenId", Url = "http://op.test/openid" }, p, "s1",
				new HEAT.Legacy.Authentication.Sso.Logging.DebugErrorLogImpl(), context);

			Assert.StartsWith("http://op.test/openid?openid.ns=", url);
			Assert.Contains("openid.mode=checkid_setup", url);
			Assert.Contains("openid.claimed_id=" + Uri.EscapeDataString("http://op.test/id/user1"), url);
			Assert.Contains("openid.return_to=" + Uri.EscapeDataString("http://localhost/Handlers/Sso/OpenIdAuthenticationResultHandler.ashx?appId=localhost"), url);
		}
	}
}
