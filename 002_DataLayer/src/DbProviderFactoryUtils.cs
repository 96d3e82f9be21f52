using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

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
	}
}
