/*
 * Creates a source's adapter, used to connect, and its container, used to read tables.
 */
namespace BrideRa.Integration.Adapter.Connection
{
	public interface IAdapterBaseFactory
	{
		IAdapter CreateAdapter();

		IAdapterContainer CreateContainer();
	}
}
