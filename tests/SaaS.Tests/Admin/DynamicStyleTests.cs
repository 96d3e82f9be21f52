using System;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// M13: dynamic styles designed by the admin (AppDesign.asmx InsertDynamicStyle) written out as the tenant's CSS
	// (css/dynamic/DynamicStyleGenerator.ashx)
	public class DynamicStyleTests
	{
		[Fact]
		public void AStyleIsWrittenOutUnderItsSelectorAndMediaQuery()
		{
			var session = AdminSession.Admin();
			string name = "Urgent" + Guid.NewGuid().ToString("N").Substring(0, 6);
			DynamicStyleController.InsertDynamicStyle(session, new DynamicStyleDefinition
			{
				Name = name, SelectorFormat = ".row-{0}", Definition = "{\"color\":\"#c00\"}", MediaQuery = "max-width: 600px"
			});

			string css = DynamicStyleController.GetDynamicCSSFile(session);

			int media = css.IndexOf("@media (max-width: 600px) {", StringComparison.Ordinal);
			Assert.True(media >= 0);
			Assert.True(css.IndexOf(".row-" + name.ToLowerInvariant() + "{color:#c00 !important; }", StringComparison.Ordinal) > media);
			Assert.Throws<SaaS.WebUI.Exceptions.UserInterfaceException>(() => new DynamicStyleDefinition { Name = "x", SelectorFormat = ".fixed" }.GetCssSelector());
		}
	}
}
