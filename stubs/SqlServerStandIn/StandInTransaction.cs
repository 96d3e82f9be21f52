// Stands in for SQL Server's transaction (SqlTransaction) over a PostgreSQL transaction; like SqlTransaction, its
// Connection is null once it is committed or rolled back.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
	public sealed class StandInTransaction : DbTransaction
	{
		private readonly StandInConnection _connection;
		private readonly NpgsqlTransaction _inner;
		private bool _completed;

		internal StandInTransaction(StandInConnection connection, NpgsqlTransaction inner)
		{
			_connection = connection;
			_inner = inner;
		}

		public NpgsqlTransaction Inner => _inner;

		protected override DbConnection DbConnection => _completed ? null : _connection;

		public override IsolationLevel IsolationLevel => _inner.IsolationLevel;

		public override void Commit()
		{
			_inner.Commit();
			_completed = true;
		}

		public override void Rollback()
		{
			_connection.StatementTimeout = null;
			_inner.Rollback();
			_completed = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!_completed)
					_connection.StatementTimeout = null;
				_inner.Dispose();
				_completed = true;
			}
			base.Dispose(disposing);
		}
	}
}
