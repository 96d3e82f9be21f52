/*
 * Checks the tenant's generated CSS in three ways. A dynamic style inserted through the controller
 * must come out inside its media block under its formatted selector. The ITSM preview must compile
 * the default skin with the posted colours substituted. The branding handler must answer a
 * signed-in request that carries only a session cookie. The two preview tests build an HttpContext
 * over the web project's source folder, found by walking up from the test output folder, and reset
 * the context and the AppDomain path entries in finally blocks so later tests see no request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// dynamic styles designed by the admin (AppDesign.asmx InsertDynamicStyle) written out as the tenant's CSS
	// (css/dynamic/DynamicStyleGenerator.ashx)
	public class DynamicStyleTests
	{
		[Fact]
		public void AStyleIsWrittenOutUnderItsSelectorAndMediaQuery()
		{
			var session = AdminSession.Admin();
			// A random suffix keeps the style name apart from any style left by an earlier run.
			string name = "Urgent" + Guid.NewGuid().ToString("N").Substring(0, 6);
			DynamicStyleController.InsertDynamicStyle(session, new DynamicStyleDefinition
			{
				Name = name, SelectorFormat = ".row-{0}", Definition = "{\"color\":\"#c00\"}", MediaQuery = "max-width: 600px"
			});

			string css = DynamicStyleController.GetDynamicCSSFile(session);

			// The selector's position is compared with the start of the media block, so the style
			// must come after the @media line, that is, inside it.
			int media = css.IndexOf("@media (max-width: 600px) {", StringComparison.Ordinal);
			Assert.True(media >= 0);
			// The expected selector is the format filled with the lower-cased name, and the JSON
			// definition is written as a declaration with !important appended.
			Assert.True(css.IndexOf(".row-" + name.ToLowerInvariant() + "{color:#c00 !important; }", StringComparison.Ordinal) > media);
			// A selector format with no placeholder for the name is expected to throw a user
			// interface exception when the selector is asked for.
			Assert.Throws<SaaS.WebUI.Exceptions.UserInterfaceException>(() => new DynamicStyleDefinition { Name = "x", SelectorFormat = ".fixed" }.GetCssSelector());
		}
	

		[Fact]
		public void TheItsmPreviewIsTheDefaultSkinsLessWithThePostedColours()
		{
			var session = AdminSession.Admin();
			// ITSMStylesGenerator.asmx GenerateCssFromDefinition reads ~/css/sass/mapping-itsmAppTemplate.json and ~/skins/light/style.less
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Climbs parent folders from the test output folder until one holds the web project's
			// folder.
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			// System.Web reads these AppDomain entries as the physical and virtual application
			// root, so the generator's ~/ paths resolve inside the web project's src folder.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("Services/ITSMStylesGenerator.asmx", "", new StringWriter()));
			// The generator takes its session from the request's items, so the admin session is
			// placed there.
			HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			string posted, defaults;
			try
			{
				posted = SaaS.WebUI.Services.Controllers.StylesGeneratorController.GetPreviewStyleForITSM(
					new Dictionary<string, object> { { "theme-color", "#336699" }, { "theme-link-color", "#f0f0f0" } }, "");
				// An empty dictionary gives the skin's own defaults, the baseline the posted
				// colours are compared against.
				defaults = SaaS.WebUI.Services.Controllers.StylesGeneratorController.GetPreviewStyleForITSM(new Dictionary<string, object>(), "");
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// #336699 is 0x33, 0x66, 0x99, that is 51, 102, 153, so the posted theme colour
			// arrives as rgba at full opacity while the background keeps the skin's default.
			Assert.Contains("body { color: rgba(51,102,153,1); background-color: #E5E5E5; }", posted);
			Assert.Contains("a, a:visited { color: rgba(240,240,240,1); }", posted);
			Assert.Contains("body { color: #262626; background-color: #E5E5E5; }", defaults);
			// No unresolved @theme variable may remain in the default output.
			Assert.DoesNotContain("@theme", defaults);
		}

		[Fact]
		public void TheBrandingStylesheetOfASignedInUserWithoutAProfileIsTheItsmStyle()
		{
			// css/dynamic/CustomStyleGenerator.ashx requested with the session cookie and no ?ProfileId
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SaaS.Tests.Hosting.WcfServiceTests).TypeHandle); // the start's farm management
			// Signs in through the configuration service to get a real session key, which the
			// handler resolves from the cookie.
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			var css = new StringWriter();
			HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("css/dynamic/CustomStyleGenerator.ashx", "", css));
			try
			{
				// The header is written through the context wrapper so the handler sees it as the
				// request's cookie.
				SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current).Request.Headers["Cookie"] = "SidCookie=" + key;
				new SaaS.WebUI.css.dynamic.CustomStyleGenerator().ProcessRequest(HttpContext.Current);
				// Flushing pushes the buffered response into the StringWriter that the assertion
				// reads.
				HttpContext.Current.Response.Flush();
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			Assert.Contains("a, a:visited {", css.ToString());
		}
	}
}
