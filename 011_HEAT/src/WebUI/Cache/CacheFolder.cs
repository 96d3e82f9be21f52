/*
 * Wraps one cache directory and reads, writes and checks the files in it by bare file name.
 */
using System;
using System.IO;

namespace HEAT.WebUI.Cache
{
	public class CacheFolder
	{
		public CacheFolder(string name, string path)
		{
			Name = name;
			Path = path;
		}

		public string Name { get; }

		public string Path { get; }

		public string FolderPath => Path;

		public string CacheFilePath(string fileName)
		{
			// A null or empty name, or one with invalid file-name characters, throws
			// ArgumentException; "a/b" is refused because '/' is invalid on every platform.
			if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new ArgumentException("Invalid cache file name.", nameof(fileName));
			}

			return System.IO.Path.Combine(Path, fileName);
		}

		public bool FileExists(string fileName)
		{
			return File.Exists(CacheFilePath(fileName));
		}

		public Stream GetFile(string fileName)
		{
			return new FileStream(CacheFilePath(fileName), FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public void SaveFile(string fileName, string content)
		{
			// The directory is made again first because Clear deletes it.
			Directory.CreateDirectory(Path);
			File.WriteAllText(CacheFilePath(fileName), content ?? string.Empty);
		}

		public void Clear()
		{
			if (Directory.Exists(Path))
			{
				Directory.Delete(Path, true);
			}
		}
	}
}
