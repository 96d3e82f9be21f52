using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace DataLayer
{
	public static class DbProviderFactoryUtils
	{
		public enum DataAccessProviderTypes
		{
			SqlServer
		}

		public static DbProviderFactory GetDbProviderFactory(DataAccessProviderTypes type)
		{
			switch (type)
			{
				case DataAccessProviderTypes.SqlServer:
					return SqlClientFactory.Instance;
				default:
					throw new NotSupportedException("Unsupported data access provider: " + type);
			}
		}

		/// <summary>
		/// The factory for a tenant's provider name: the SQL Server stand-in (PostgreSQL) for "SqlServerStandIn",
		/// SQL Server's client for the SQL Server names.
		/// </summary>
		public static DbProviderFactory GetDbProviderFactory(string providerName)
		{
			return string.Equals(providerName, StandInProviderFactory.ProviderName, StringComparison.OrdinalIgnoreCase)
				? StandInProviderFactory.Instance
				: GetDbProviderFactory(DataAccessProviderTypes.SqlServer);
		}

		/// <summary>A closed connection to the database of the connection parameters, through its provider.</summary>
		public static DbConnection CreateConnection(ConnectionParams connectionParams)
		{
			DbConnection connection = GetDbProviderFactory(connectionParams.Provider).CreateConnection();
			connection.ConnectionString = connectionParams.ConnectionString;
			return connection;
		}

		/// <summary>A data adapter whose select command runs on the connection, through the connection's provider.</summary>
		public static DbDataAdapter CreateDataAdapter(DbConnection connection, string selectCommandText)
		{
			DbDataAdapter adapter = connection is StandInConnection
				? StandInProviderFactory.Instance.CreateDataAdapter()
				: SqlClientFactory.Instance.CreateDataAdapter();
			adapter.SelectCommand = connection.CreateCommand();
			adapter.SelectCommand.CommandText = selectCommandText;
			return adapter;
		}
	}
}
