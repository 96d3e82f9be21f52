/*
 * A source adapter whose Connect signals failure by throwing, as TestConnection expects.
 */
namespace BrideRa.Integration.Adapter.Connection
{
	public interface IAdapter
	{
		void Connect();
	}
}
