// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.Parser.Tree.Node.
namespace dotless.Core.Parser.Tree
{
	public abstract class Node
	{
	}
}
