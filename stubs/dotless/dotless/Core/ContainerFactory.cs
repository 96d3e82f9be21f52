// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.ContainerFactory.
namespace dotless.Core
{
	public class ContainerFactory
	{
	}
}
