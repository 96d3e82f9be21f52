/*
 * Contract for a disposable database connection bound to a session's login, role, application and
 * session IDs. It covers opening and closing, command creation, transactions with a completion
 * event, server details, timeout detection, an execution mode, and access to the underlying
 * DbConnection and DbTransaction.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace DataLayer
{
	public interface IConnection : IDisposable
	{
		string Provider { get; }

		string ConnectionString { get; }

		bool UseServerTimeZone { get; }

		DbTransaction Transaction { get; }

		string ApplicationID { get; }

		string CurrentRole { get; }

		string LoginID { get; }

		string SessionID { get; }

		ExecutionMode Mode { get; }

		event Action TransactionComplete;

		bool IsInsideTransaction();

		ITransaction StartTransaction();

		void Open();

		Task OpenAsync();

		void Close();

		void CloseAsync();

		void DisposeAsync();

		DbCommand CreateCommand();

		string Database();

		string Server();

		string ServerVersion();

		bool IsTimeoutException(DbException ex);

		bool SetExecutionMode(ExecutionMode mode);

		DbConnection GetSQLConnection();

		DbTransaction GetSQLTransaction();
	}
}
