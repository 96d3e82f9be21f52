using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;
using BrideRa.Integration.Adapter.Container;

namespace BrideRa.Integration.Adapter.DBAccess
{
	/// <summary>
	/// The adapter of a connection to the tenant's own database (a ConnectionDef that names its TenantID): connecting opens it.
	/// </summary>
	public class DBAccessFactory : IDBAccessBaseFactory, IAdapterBaseFactory, IAdapter
	{
		private readonly ConnectionDef _connectionDef;

		public DBAccessFactory(ConnectionDef connectionDef)
		{
			_connectionDef = connectionDef;
		}

		public IAdapter CreateAdapter()
		{
			return this;
		}

		public IAdapterContainer CreateContainer()
		{
			return new DBContainer(_connectionDef.TenantID);
		}

		public void Connect()
		{
			using (var connection = new DataLayer.Connection(_connectionDef.TenantID))
			{
				connection.Open();
			}
		}
	}
}
