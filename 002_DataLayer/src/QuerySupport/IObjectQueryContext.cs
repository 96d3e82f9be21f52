/*
 * Declares an empty interface for object query contexts, with no members.
 */
namespace DataLayer.QuerySupport
{
	public interface IObjectQueryContext
	{
	}
}
