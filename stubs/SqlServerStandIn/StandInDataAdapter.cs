// Stands in for SQL Server's data adapter (SqlDataAdapter): fills DataTables and their schema through StandInCommand.
using System.Data.Common;

namespace SqlServerStandIn
{
	public sealed class StandInDataAdapter : DbDataAdapter
	{
		public StandInDataAdapter()
		{
		}

		public StandInDataAdapter(DbCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}
}
