// Stands in for SevenZipSharp (7-Zip wrapper over Windows' 7z.dll, no NuGet package here): SevenZip.SevenZipCompressor writes 7z archives with Debian's 7z (package p7zip-full).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SevenZip
{
	public class SevenZipCompressor
	{
		public static string LibraryPath { get; private set; }

		/// <summary>
		/// Only stores the path; compression here runs the 7z command found on PATH instead of
		/// loading the 7z library at this path, as SevenZipSharp does.
		/// </summary>
		public static void SetLibraryPath(string libraryPath)
		{
			LibraryPath = libraryPath;
		}

		public void CompressFiles(Stream archiveStream, params string[] fileFullNames)
		{
			string archiveName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".7z");
			try
			{
				CompressFiles(archiveName, fileFullNames);
				using (var archive = File.OpenRead(archiveName))
				{
					archive.CopyTo(archiveStream);
				}
			}
			finally
			{
				File.Delete(archiveName);
			}
		}

		public void CompressFiles(string archiveName, params string[] fileFullNames)
		{
			File.Delete(archiveName);
			var start = new ProcessStartInfo("7z", "a -t7z -bso0 -bsp0 -y -- " + string.Join(" ", new[] { archiveName }.Concat(fileFullNames).Select(f => "\"" + f + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardError = true,
			};
			using (var process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new IOException("7z could not compress " + string.Join(", ", fileFullNames) + ": " + error.Trim());
				}
			}
		}
	}
}
