// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.Input.VirtualFileReader.
using System.IO;
using System.Web.Hosting;

namespace dotless.Core.Input
{
	public class VirtualFileReader : IFileReader
	{
		public string GetFileContents(string fileName)
		{
			return File.ReadAllText(MapPath(fileName));
		}

		public bool DoesFileExist(string fileName)
		{
			return File.Exists(MapPath(fileName));
		}

		/// <summary>
		/// Reads the disk file found through MapPath; dotless uses the VirtualPathProvider.
		/// </summary>
		private static string MapPath(string fileName)
		{
			return HostingEnvironment.IsHosted && !Path.IsPathRooted(fileName) ? HostingEnvironment.MapPath(fileName) : fileName;
		}
	}
}
