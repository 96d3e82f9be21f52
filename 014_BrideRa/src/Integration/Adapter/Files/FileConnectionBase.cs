/*
 * Deletes a local file copy when a non-empty path names an existing file; otherwise does nothing.
 */
using System.IO;

namespace BrideRa.Integration.Adapter.Files
{
	public abstract class FileConnectionBase
	{
		public static void DeleteLocalFileCopy(string filePath)
		{
			if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}
	}
}
