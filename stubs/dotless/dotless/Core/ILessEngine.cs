// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.ILessEngine.
namespace dotless.Core
{
	public interface ILessEngine
	{
		bool LastTransformationSuccessful { get; }

		string LastTransformationError { get; }

		string TransformToCss(string source, string fileName);
	}
}
