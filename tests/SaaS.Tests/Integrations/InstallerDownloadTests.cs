using System.IO;
using System.Web;
using SaaS.WebUI.AdminUI.handlers;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class InstallerDownloadTests
	{
		[Fact]
		public void AnInstallerForATenantWithoutAClientRequestAddressIsRefusedWithAnErrorPage()
		{
			var output = new StringWriter();
			var context = SystemWebContext.Create("http://localhost/AdminUI/handlers/UbuntuClientInstallerHandler.ashx", "", output);
			HttpContext.Current = context;
			try
			{
				new UbuntuClientInstallerHandler().ProcessRequest(context);
			}
			finally
			{
				HttpContext.Current = null;
			}

			Assert.Equal("text/html", context.Response.ContentType);
			Assert.StartsWith("Ubuntu client installer download failed: The ClientRequestBaseAddress property is not configured", output.ToString());
		}
	}
}
