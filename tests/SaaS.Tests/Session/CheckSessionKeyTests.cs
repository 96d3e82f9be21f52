/*
 * Sends query strings to the session key check handler on a web context whose response body is
 * captured in a string writer. A key with a tenant, a # and at least one more part answers that
 * tenant, with spaces around the parts trimmed; a key with an empty tenant or a missing second
 * part gets status 500 and an empty body. A third test shows that the hash made by
 * CreateAndCalcHash covers the temporary password flag.
 */
using System;
using System.IO;
using DataLayer;
using Xunit;

namespace SaaS.Tests.Session
{
	public class CheckSessionKeyTests
	{
		[Fact]
		public void SessionKeyAnswersItsTenant()
		{
			Assert.Equal("TenantA", Check("sessionKey=" + Uri.EscapeDataString(" TenantA # 0af3c2 # 7")).Body);
			Assert.Equal("TenantA", Check("sessionKey=" + Uri.EscapeDataString("TenantA#0af3c2")).Body);
		}

		[Fact]
		public void MalformedSessionKeyIsAnError()
		{
			// Each key lacks a part once trimmed: a tenant with no # part, an empty part after #,
			// or an empty tenant before it.
			foreach (var key in new[] { "TenantA", "TenantA#", "#0af3c2#7", " #0af3c2" })
			{
				var answer = Check("sessionKey=" + Uri.EscapeDataString(key));
				Assert.Equal(500, answer.Status);
				Assert.Equal("", answer.Body);
			}
		}

		[Fact]
		public void ASessionKeyWithItsTempPasswordFlagClearedNoLongerValidates()
		{
			var key = SessionKey_.CreateAndCalcHash("localhost", "User1", "Admin", "S1", "0", "Key#1", 0, true).SessionKeyString;

			Assert.True(SessionKey_.Parse(key).IsHashValid("Key#1"));
			// The flag passed as true shows up in the key as #True; changing it to #False without
			// a new hash must fail validation.
			Assert.False(SessionKey_.Parse(key.Replace("#True", "#False")).IsHashValid("Key#1"));
		}

		private static (int Status, string Body) Check(string query)
		{
			var output = new StringWriter();
			var context = SystemWebContext.Create("http://localhost/CentralConfig/CheckSessionKey.ashx", query, output);
			new global::CentralConfig.CheckSessionKey().ProcessRequest(context);
			return (context.Response.StatusCode, output.ToString());
		}
	}
}
