// Stands in for SevenZipSharp (7-Zip wrapper, no NuGet package here): SevenZip.SevenZipSfx writes module + installer config + archive as 7-Zip's SFX installers are made.
// The module is the file at ModuleFileName ('\' read as a folder separator, as on Windows); Debian has no Windows 7zS.sfx: README has p7zip-full's
// console self-extractor 7zCon.sfx copied there, which unpacks the archive but neither reads the config nor runs ExecuteFile. No module: FileNotFoundException.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SevenZip
{
	public class SevenZipSfx
	{
		public string ModuleFileName { get; set; }

		public void MakeSfx(Stream archive, Dictionary<string, string> settings, string sfxFileName)
		{
			using (var module = File.OpenRead(ModuleFileName.Replace('\\', Path.DirectorySeparatorChar)))
			using (var sfx = new FileStream(sfxFileName, FileMode.Create, FileAccess.Write))
			{
				module.CopyTo(sfx);
				var config = new StringBuilder(";!@Install@!UTF-8!\r\n");
				foreach (var setting in settings)
				{
					config.Append(setting.Key).Append("=\"").Append(setting.Value).Append("\"\r\n");
				}
				byte[] block = new UTF8Encoding(false).GetBytes(config.Append(";!@InstallEnd@!\r\n").ToString());
				sfx.Write(block, 0, block.Length);
				archive.Seek(0, SeekOrigin.Begin);
				archive.CopyTo(sfx);
			}
		}
	}
}
