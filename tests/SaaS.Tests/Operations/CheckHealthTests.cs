/*
 * Runs the CheckHealth handler for a login check that fails and parses its XML report. The report
 * marks the test as failed, names the operation, and records appId and userName from the a and u
 * arguments together with an exception element. The password passed as p must appear nowhere in
 * the output.
 */
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using SaaS.WebUI.Maintenance;
using Xunit;

namespace SaaS.Tests.Operations
{
	public class CheckHealthTests
	{
		[Fact]
		public void FailedLoginCheckIsReportedWithItsArgumentsButNotThePassword()
		{
			var output = new StringWriter();
			// The a, u and p query arguments carry the tenant, user and password for the login
			// operation.
			var context = SystemWebContext.Create("http://localhost/Maintenance/CheckHealth.ashx", "operation=login&a=TenantO6&u=jdoe&p=S3cret-pw", output);
			HttpContext.Current = context;
			try
			{
				new CheckHealth().ProcessRequest(context);
			}
			finally
			{
				HttpContext.Current = null;
			}

			var test = XElement.Parse(output.ToString()).Elements("test").Single();
			Assert.Equal("login", (string)test.Attribute("operation"));
			Assert.Equal("true", (string)test.Attribute("failed"));
			Assert.Equal("TenantO6", (string)test.Element("arguments").Attribute("appId"));
			Assert.Equal("jdoe", (string)test.Element("arguments").Attribute("userName"));
			Assert.NotNull(test.Element("exception"));
			Assert.DoesNotContain("S3cret-pw", output.ToString());
		}
	}
}
