// Stands in for SQL Server's ADO.NET provider factory (SqlClientFactory): connections to the tenant database in
// PostgreSQL through Npgsql, whose commands translate the data layer's T-SQL at execute time.
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace SqlServerStandIn
{
	public sealed class StandInProviderFactory : DbProviderFactory
	{
		public const string ProviderName = "SqlServerStandIn";

		public static readonly StandInProviderFactory Instance = new StandInProviderFactory();

		private StandInProviderFactory()
		{
		}

		public override DbConnection CreateConnection()
		{
			return new StandInConnection();
		}

		public override DbCommand CreateCommand()
		{
			return new StandInCommand();
		}

		public override DbParameter CreateParameter()
		{
			return new SqlParameter();
		}

		public override DbDataAdapter CreateDataAdapter()
		{
			return new StandInDataAdapter();
		}
	}
}
