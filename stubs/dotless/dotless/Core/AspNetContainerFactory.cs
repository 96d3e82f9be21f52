// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.AspNetContainerFactory.
namespace dotless.Core
{
	public class AspNetContainerFactory : ContainerFactory
	{
	}
}
