// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.Input.FileReader.
using System.IO;

namespace dotless.Core.Input
{
	public class FileReader : IFileReader
	{
		public string GetFileContents(string fileName)
		{
			return File.ReadAllText(fileName);
		}

		public bool DoesFileExist(string fileName)
		{
			return File.Exists(fileName);
		}
	}
}
