// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.Parser.Infrastructure.Env.
namespace dotless.Core.Parser.Infrastructure
{
	public class Env
	{
		public bool Compress { get; set; }
	}
}
