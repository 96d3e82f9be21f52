using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;
using BrideRa.Integration.Adapter.Container;

namespace BrideRa.Integration.Adapter.Files
{
	/// <summary>
	/// The adapter of a file connection (FileAdapterConnectionDef): the folder's connection and the container of its files.
	/// </summary>
	public class FileAdapterFactory : IAdapterBaseFactory
	{
		private readonly FileConnection _connection;

		public FileAdapterFactory(FileAdapterConnectionDef connectionDef)
		{
			_connection = new FileConnection(connectionDef);
		}

		public IAdapter CreateAdapter()
		{
			return _connection;
		}

		public IAdapterContainer CreateContainer()
		{
			return new FileContainer(_connection);
		}
	}
}
