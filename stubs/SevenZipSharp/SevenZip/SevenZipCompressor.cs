// Stands in for SevenZipSharp (7-Zip wrapper) (no NuGet package here): SevenZip.SevenZipCompressor.
using System;
using System.IO;

namespace SevenZip
{
	public class SevenZipCompressor
	{
		public static string LibraryPath { get; private set; }

		public static void SetLibraryPath(string libraryPath)
		{
			LibraryPath = libraryPath;
		}

		public void CompressFiles(Stream archiveStream, params string[] fileFullNames)
		{
			throw new NotImplementedException("7-Zip compression (SevenZipSharp and 7z.dll) is not available in this build.");
		}

		public void CompressFiles(string archiveName, params string[] fileFullNames)
		{
			throw new NotImplementedException("7-Zip compression (SevenZipSharp and 7z.dll) is not available in this build.");
		}
	}
}
