/*
 * Tests the installer download handlers. The Ubuntu handler, run against a System.Web context for
 * a tenant without ClientRequestBaseAddress, must answer with an HTML error page. SetupBuilder
 * subclasses InstallerHandlerBase to call BuildSelfExtractingSetup directly. The test then checks
 * the resulting exe byte by byte: first the SFX module, then the UTF-8 install config, then a 7z
 * archive, which the 7z tool must extract back to the identical MSI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
			// The handler is given the context directly and also through HttpContext.Current; the
			// finally block clears Current so later tests do not inherit this request.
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

		[Fact]
		public void TheWindowsSetupIsTheSfxModuleTheInstallerConfigAndA7zArchiveOfTheMsi()
		{
			// the handlers' module bin/sfx\7zS.sfx: a module of the test's own where none is laid (README: p7zip-full's 7zCon.sfx)
			string binDir = Path.GetDirectoryName(new Uri(typeof(InstallerHandlerBase).Assembly.CodeBase).LocalPath);
			string moduleFile = Path.Combine(binDir, "sfx", "7zS.sfx");
			// A placeholder module is written only when none is present; the layout check reads
			// back whatever module file is actually there, so either one works.
			if (!File.Exists(moduleFile))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(moduleFile));
				File.WriteAllText(moduleFile, "test SFX module\n");
			}
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string msi = Path.Combine(dir, "ClientInstallation_10.2.0.msi"), exe = Path.Combine(dir, "ClientSetup.exe");
			File.WriteAllText(msi, "msi bytes " + dir);

			// The post-extract command ends up quoted in ExecuteParameters with its inner quotes
			// backslash-escaped: "Sales" becomes \"Sales\" in the config checked below.
			new SetupBuilder().Build(msi, "CLNTCFGBASEURL=http://127.0.0.1:8080/ CLNTCFGDEFOU=\"Sales\"", exe);

			byte[] module = File.ReadAllBytes(moduleFile), setup = File.ReadAllBytes(exe);
			string config = ";!@Install@!UTF-8!\r\nExecuteFile=\"ClientInstallation_10.2.0.msi\"\r\n"
				+ "ExecuteParameters=\"CLNTCFGBASEURL=http://127.0.0.1:8080/ CLNTCFGDEFOU=\\\"Sales\\\"\"\r\n;!@InstallEnd@!\r\n";
			// The setup must start with the module's bytes unchanged.
			Assert.Equal(module, setup.Take(module.Length));
			// config is plain ASCII, so its character count equals its UTF-8 byte count, which
			// lets config.Length serve as a byte length here.
			Assert.Equal(config, Encoding.UTF8.GetString(setup, module.Length, config.Length));
			// The six bytes right after the config must be the start of the 7z archive.
			Assert.Equal(new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C }, setup.Skip(module.Length + config.Length).Take(6));
			// "e" extracts without folder structure into dir/out, -y answers every prompt with
			// yes, and -bso0 silences standard output.
			using (var unpack = Process.Start(new ProcessStartInfo("7z", "e -y -bso0 -o\"" + dir + "/out\" \"" + exe + "\"") { UseShellExecute = false }))
			{
				unpack.WaitForExit();
			}
			Assert.Equal(File.ReadAllText(msi), File.ReadAllText(Path.Combine(dir, "out", "ClientInstallation_10.2.0.msi")));
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Overrides ProcessRequest with an empty body only to make the handler base usable, and
		/// exposes the protected BuildSelfExtractingSetup through Build.
		/// </summary>
		private class SetupBuilder : InstallerHandlerBase
		{
			public override void ProcessRequest(HttpContext context)
			{
			}

			public void Build(string msi, string postExtractCmd, string exe) => BuildSelfExtractingSetup(msi, postExtractCmd, exe);
		}
	}
}
