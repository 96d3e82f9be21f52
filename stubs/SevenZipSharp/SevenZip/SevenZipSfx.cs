// Stands in for SevenZipSharp (7-Zip wrapper) (no NuGet package here): SevenZip.SevenZipSfx.
using System;
using System.Collections.Generic;
using System.IO;

namespace SevenZip
{
	public class SevenZipSfx
	{
		public string ModuleFileName { get; set; }

		public void MakeSfx(Stream archive, Dictionary<string, string> settings, string sfxFileName)
		{
			throw new NotImplementedException("7-Zip compression (SevenZipSharp and 7z.dll) is not available in this build.");
		}
	}
}
