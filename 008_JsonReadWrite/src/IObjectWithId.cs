/*
 * Marker interface with no members; implementing it adds no behavior here.
 */
namespace JsonReadWrite
{
	public interface IObjectWithId
	{
	}
}
