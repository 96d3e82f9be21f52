// Stands in for SQL Server's connection (SqlConnection): a PostgreSQL connection (Npgsql) to the tenant database.
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServerStandIn
{
	public sealed class StandInConnection : DbConnection
	{
		private readonly NpgsqlConnection _inner;

		public StandInConnection()
		{
			_inner = new NpgsqlConnection();
		}

		public StandInConnection(string connectionString)
		{
			_inner = new NpgsqlConnection(connectionString);
		}

		public NpgsqlConnection Inner => _inner;

		/// <summary>The statement_timeout (seconds) set on the session, null when not known.</summary>
		internal int? StatementTimeout { get; set; }

		/// <summary>The transaction begun on this connection, in which its commands run whether or not they name it.</summary>
		internal StandInTransaction Transaction { get; private set; }

		/// <summary>The last reader opened on this connection.</summary>
		internal StandInDataReader ActiveReader { get; set; }

		/// <summary>
		/// SQL Server runs a command while a reader of the same connection is open (MARS), which the data layer does;
		/// a PostgreSQL connection runs one at a time, so the open reader reads its remaining rows into memory first.
		/// </summary>
		internal void BufferActiveReader()
		{
			var reader = ActiveReader;
			ActiveReader = null;
			if (reader != null && !reader.IsClosed)
				reader.Buffer();
		}

		public override string ConnectionString
		{
			get => _inner.ConnectionString;
			set => _inner.ConnectionString = value;
		}

		public override int ConnectionTimeout => _inner.ConnectionTimeout;

		public override string Database => _inner.Database;

		public override string DataSource => _inner.DataSource;

		public override string ServerVersion => _inner.ServerVersion;

		public override ConnectionState State => _inner.State;

		public override void ChangeDatabase(string databaseName)
		{
			_inner.ChangeDatabase(databaseName);
		}

		public override void Open()
		{
			StatementTimeout = null;
			_inner.Open();
		}

		public override Task OpenAsync(CancellationToken cancellationToken)
		{
			StatementTimeout = null;
			return _inner.OpenAsync(cancellationToken);
		}

		public override void Close()
		{
			StatementTimeout = null;
			_inner.Close();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			BufferActiveReader();
			// SQL Server's READ UNCOMMITTED reads are READ COMMITTED in PostgreSQL
			return Transaction = new StandInTransaction(this, _inner.BeginTransaction(isolationLevel == IsolationLevel.Unspecified
				|| isolationLevel == IsolationLevel.ReadUncommitted || isolationLevel == IsolationLevel.Chaos
				|| isolationLevel == IsolationLevel.Snapshot ? IsolationLevel.ReadCommitted : isolationLevel));
		}

		protected override DbCommand CreateDbCommand()
		{
			return new StandInCommand { Connection = this };
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
