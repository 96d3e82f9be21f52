// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.Input.IFileReader.
namespace dotless.Core.Input
{
	public interface IFileReader
	{
		string GetFileContents(string fileName);

		bool DoesFileExist(string fileName);
	}
}
