/*
 * Wraps an ADO.NET DbConnection with tenant and session identity, one real transaction per
 * connection, an execution-mode flag and tenant usage counters. Constructors normalise the
 * provider name and create the underlying connection. Open or OpenAsync opens it, records it for
 * leak diagnostics when tracking is enabled, and counts the open. Close disposes any transaction,
 * can sample session metrics, closes the connection and drops it from tracking. StartTransaction
 * gives a real transaction only to the outermost caller and no-op transactions to nested callers.
 * TransactionComplete handlers are deferred until that transaction is disposed.
 */
using DataLayer.Common;
using DataLayer.Extensions;
using DataLayer.Logging;
using Logging.Counters;
using Microsoft.Data.SqlClient;
using ServiceManager.JsonReadWrite;
using ServiceManager.Logging;
using ServiceManager.Service.Common.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DataLayer
{
	/// <summary>
	/// Represents a database connection. Use it to open a transaction, run a command, create a recordset from a command, or close the connection. If the Connection is closed the object is released from memory. Presents object model over ADO.NET connection object
	/// </summary>
	public class Connection : IConnection
	{
		#region Constructor

		/// <summary>
		/// Invariant name substituted when the parameters name the Microsoft.Data.SqlClient
		/// namespace, before the factory lookup.
		/// </summary>
		private static readonly string ProviderFactoryName = "System.Data.SqlClient";
		private static readonly IConfiguration _config = ConfigurationFactory.GetConfiguration();
		/// <summary>
		/// Each thread has its own copy, so the logging guard in CanEnterLog and LeaveLog is per
		/// thread.
		/// </summary>
		[ThreadStatic]
		private static int _NestLevel = 0;
		/// <summary>
		/// Async-flow counterpart used by OpenAsync. A value written inside an async call flows to
		/// its continuations but not back to the caller.
		/// </summary>
		private static readonly AsyncLocal<int> _NestLevelAsync = new AsyncLocal<int>() { Value = 0 };
		/// <summary>
		/// Public and mutable. The static constructor sets it from configuration, and when it is
		/// true, Close and CloseAsync query session metrics before closing.
		/// </summary>
		public static bool CaptureDbPerformanceCounters = false;
		private static readonly LogAccess _logger = new LogAccess();


		/// <summary>
		/// All open, close and transaction events of every connection are rolled up under this one
		/// counter object, keyed by tenant.
		/// </summary>
		private const TenantCounterObject CounterObjectName = TenantCounterObject.DB_CONNECTIONS;

		private readonly string _provider;
		private readonly DbConnection _dbConnection;
		/// <summary>
		/// Set only by TransactionImpl and cleared only by DisposeTransaction. Its non-null state
		/// is what "inside a transaction" means here.
		/// </summary>
		private DbTransaction _transaction;
		private readonly string _connectionString;
		private readonly bool _useServerTimeZone;
		private string _tenantId;
		private string _currentRole;
		private string _loginId;
		private string _sessionId;
		private ExecutionMode _executionMode;
		/// <summary>
		/// Starts Closed. Only Open and OpenAsync set Open, and only Close and CloseAsync set
		/// Closed.
		/// </summary>
		private State _state = State.Closed;

		static Connection()
		{
			// A missing or unparseable setting leaves capture off.
			if (!bool.TryParse(_config.GetValue("CaptureDbPerformanceCounters"), out CaptureDbPerformanceCounters))
			{
				CaptureDbPerformanceCounters = false;
			}
		}

		/// <summary>
		/// Initializes a new instance of the Connection class. Populates object with an active connection to a Data Source to perform work during a session. Additional settings are accessible via properties after constructor is done.
		/// </summary>
		/// <param name="connectionParams">Connection parameters</param>
		/// <param name="state">State of newly created connection. open - open connection and leave it in open state, closed - close connection immediately after creation</param>
		/// <param name="sessionId">session id</param>
		/// <exception cref="System.ArgumentNullException">If connection parameters are null - we cannot open the connection without them</exception>
		/// <exception cref="System.Exception">Failed to create SQL Connection object. Check factory configuration and privilege details.</exception>
		public Connection(ConnectionParams connectionParams, State state = State.Open, string loginId = null, string sessionId = null, string currentRole = null)
		{
            // Throws before any factory or connection object is created.
            if (connectionParams is null)
            {
				throw new ArgumentNullException(nameof(connectionParams), "ConnectionParams object is required.");
			}

			string provider = connectionParams.Provider;
			// Case-insensitive match against the namespace of SqlClientFactory. For example,
			// "microsoft.data.sqlclient" becomes ProviderFactoryName, and any other provider
			// string passes through unchanged.
			if (String.Compare(provider, Microsoft.Data.SqlClient.SqlClientFactory.Instance.GetType().Namespace, StringComparison.OrdinalIgnoreCase) == 0)
			{                
                provider = ProviderFactoryName;
			}

			this._provider = provider;
			this._useServerTimeZone = connectionParams.UseServerTimeZone;			

			_connectionString = connectionParams.ConnectionString;

			DbProviderFactory dbFactory = DbProviderFactoryUtils.GetDbProviderFactory(provider);
			_dbConnection = dbFactory.CreateConnection();
			_dbConnection.ConnectionString = _connectionString;
			

			_tenantId = connectionParams.TenantId;
			_loginId = loginId;
			_sessionId = sessionId;
			_currentRole = currentRole;


			// State defaults to Open, so a default construction opens immediately. An open failure
			// throws DbConnectionException out of the constructor.
			if (state == State.Open)
			{
				Open();   
			}            
        }

		/// <summary>
		/// The chained constructor opens or not before the identity fields are filled, so Open
		/// counts under the tenant ID from the parameters. If the tag check throws, the already
		/// opened connection is closed before the exception is rethrown.
		/// </summary>
		public Connection(ISessionContext context, State state) : this(ODB.GetConnectionParams(context), state)
		{
			_sessionId = context.SessionId();
			_loginId = context.LoginID();
			_currentRole = context.CurrentRole();

			try
			{
				CheckContext(context);
			}
			catch
			{
				Close();
				throw;
			}
		}

		/// <summary>
		/// Always opens, and unlike the overload with state, it also replaces the tenant ID with
		/// the context's application ID.
		/// </summary>
		public Connection(ISessionContext context) : this(ODB.GetConnectionParams(context))
		{
			_tenantId = context.ApplicationID();
			_sessionId = context.SessionId();
			_loginId = context.LoginID();
			_currentRole = context.CurrentRole();

			try
			{
				CheckContext(context);
			}
			catch
			{
				Close();
				throw;
			}
		}

		public Connection(string appId) : this(ODB.GetConnectionParams(appId))
		{
		}

		/// <summary>
		/// Only ISessionContextEx contexts are checked. Access is denied only when a non-empty tag
		/// limit is set and the context is not under that tag.
		/// </summary>
		private void CheckContext(ISessionContext context)
		{
			if (context is ISessionContextEx)
			{
				ISessionContextEx ctxEx = context as ISessionContextEx;
				string tag = ctxEx.LimitedByTag();
				if (!string.IsNullOrEmpty(tag) && !ctxEx.IsUnderTag(tag))
				{
					throw new ApplicationException("Access Denied");
				}
			}
		}
        #endregion

        #region ITransaction

        /// <summary>
        /// True only while a TransactionImpl started on this connection is active. Nested and
        /// validator transactions never set it.
        /// </summary>
        public bool IsInsideTransaction()
		{
            return _transaction != null;
        }

        /// <summary>
        /// DDL tracking is checked first, so a validator transaction is returned even on a closed
        /// connection. Only the outermost real transaction counts as TransactionStart. Nested
        /// callers get a no-op object, so commit or rollback is decided by the outermost holder
        /// alone.
        /// </summary>
        public ITransaction StartTransaction()
        {
			if (DdlController.IsTrackingEnabled(this))
			{
				return new ValidatorTransactionImpl(this);
			}
			else
			{
                if (_state != State.Open)
                {
					throw new Exception(S._S("DataLayer.Transaction: can't start transaction on closed connection"));
				}
				
				if (_transaction == null)
				{
					RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, "TransactionStart", 1);
					return new TransactionImpl(this);
				}
				else
				{
					return new NestedTransactionImpl();
				}
			}
		}

		#endregion

		#region DbConnection overrides

		public virtual void Close()
		{
			// Runs even on an already closed connection, so pending TransactionComplete handlers
			// still fire. A second Close only repeats this harmless step.
			DisposeTransaction();

			if (_state == State.Open)
			{
				// Metrics must be read before the connection is closed, because the query runs on
				// this session. Any failure is swallowed so closing always proceeds.
				if (CaptureDbPerformanceCounters)
				{
					try
					{
						ConnectionPerformanceCounter counter = CommandUtility.GetConnectionPerformanceMetrics(_dbConnection);
						
                        if (counter != null)
						{
							// The int fields widen to long for the counter API.
							KeyValuePair<string, long>[] keyValues = {
									new KeyValuePair<string,long>("CpuTime", counter.CpuTime),
									new KeyValuePair<string,long>("MemoryUsage", counter.MemoryUsage),
									new KeyValuePair<string,long>("TotalScheduledTime", counter.TotalScheduledTime),
									new KeyValuePair<string,long>("TotalElapsedTime", counter.TotalElapsedTime),
									new KeyValuePair<string,long>("Reads", counter.Reads),
									new KeyValuePair<string,long>("Writes", counter.Writes),
									new KeyValuePair<string,long>("LogicalReads", counter.LogicalReads)
								};
							RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, keyValues);

						}
					}
					catch { }
				}

				_dbConnection.Close();
				_dbConnection.Dispose();
				_state = State.Closed;

				// Walks backwards so RemoveAt does not shift unvisited entries. It removes this
				// connection and any entry whose weak target is gone. For example, [A, dead, this]
				// removes index 2, then index 1, and keeps A.
				List<ConnectionCallContext> context = ((_ThreadConnectionSlot != null) ? Thread.GetData(_ThreadConnectionSlot) as List<ConnectionCallContext> : null);
				for (int i = (context != null) ? context.Count - 1 : -1; 0 <= i; i--)
				{
					IConnection ctxConnection = null;

					if (context[i].Connection.TryGetTarget(out ctxConnection) == false
						|| ctxConnection == null
						|| object.ReferenceEquals(ctxConnection, this)
						)
					{
						context.RemoveAt(i);
					}

				}

				RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, "Close", 1);

			}
		}

		/// <summary>
		/// Runs synchronously despite its name. It mirrors Close except that it cleans the
		/// async-flow tracking list, which OpenAsync fills.
		/// </summary>
		public virtual void CloseAsync()
		{
			DisposeTransaction();

			if (_state == State.Open)
			{
				if (CaptureDbPerformanceCounters)
				{
					try
					{
						ConnectionPerformanceCounter counter = CommandUtility.GetConnectionPerformanceMetrics(_dbConnection);

						if (counter != null)
						{
							KeyValuePair<string, long>[] keyValues = {
									new KeyValuePair<string,long>("CpuTime", counter.CpuTime),
									new KeyValuePair<string,long>("MemoryUsage", counter.MemoryUsage),
									new KeyValuePair<string,long>("TotalScheduledTime", counter.TotalScheduledTime),
									new KeyValuePair<string,long>("TotalElapsedTime", counter.TotalElapsedTime),
									new KeyValuePair<string,long>("Reads", counter.Reads),
									new KeyValuePair<string,long>("Writes", counter.Writes),
									new KeyValuePair<string,long>("LogicalReads", counter.LogicalReads)
								};
							RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, keyValues);

						}
					}
					catch { }
				}

				_dbConnection.Close();
				_dbConnection.Dispose();
				_state = State.Closed;

				List<ConnectionCallContext> context = ((_ThreadConnectionSlotAsync != null) ? _ThreadConnectionSlotAsync.Value as List<ConnectionCallContext> : null);
				for (int i = (context != null) ? context.Count - 1 : -1; 0 <= i; i--)
				{
					IConnection ctxConnection = null;

					if (context[i].Connection.TryGetTarget(out ctxConnection) == false
						|| ctxConnection == null
						|| object.ReferenceEquals(ctxConnection, this)
						)
					{
						context.RemoveAt(i);
					}

				}

				RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, "Close", 1);

			}
		}

		/// <summary>
		/// Delegates to CloseAsync, so it blocks in the same way.
		/// </summary>
		public virtual void DisposeAsync()
		{
			CloseAsync();
		}


		private void DisposeTransaction()
		{
			// Cleared before the handlers run, so a handler that subscribes to TransactionComplete
			// is invoked at once instead of being queued.
			if (_transaction != null)
			{
				_transaction.Dispose();
				_transaction = null;
			}

			OnTransactionDispose();
		}

		public virtual void Dispose()
		{
			Close();
		}

		#endregion

		#region DbConnection methods wrappers

		/// <summary>
		/// Creates and returns a System.Data.Common.DbCommand object associated with the current connection
		/// </summary>
		/// <returns>A System.Data.Common.DbCommand object</returns>
		public DbCommand CreateCommand()
		{
			// The command captures the transaction active at creation time. A command created
			// before StartTransaction keeps a null transaction.
			DbCommand command = _dbConnection.CreateCommand();
			command.Connection = this._dbConnection;
			command.Transaction = _transaction;
			return command;
		}

		/// <summary>
		/// Opens a database connection with the property settings specified by the System.Data.Common.DbConnection.ConnectionString
		/// </summary>
		public void Open()
		{
            // Does nothing when already open, so repeated calls neither reopen nor count or track
            // twice.
            if (State.Open != _state)
            {
                try
                {
                    _dbConnection.Open();
					_state = State.Open;
				}
				catch (Exception exc)
				{
					// Skips logging when this thread is already inside a logging block, so a
					// failure raised while a log entry is written is not logged again. The failure
					// is always rethrown as DbConnectionException with the original message.
					if (CanEnterLog())
					{
						try
						{
							LoggingContext context = ConnectionLoggingContext.Get(this);
							_logger.LogFatal("DAT-LYR-000150", SubSystemID.DLL_ACCESS, context, exc, exc.Message + Environment.NewLine, (string)null);
						}
						finally
						{
							LeaveLog();
						}
					}

					throw new DbConnectionException("Failed to open connection to database. Check credential and privilege details. " + exc.Message);
                }

				// Records the connection only after a successful open and only once tracking is
				// enabled. Close removes the entry from this thread's list.
				if (_ThreadConnectionSlot != null)
				{
					List<ConnectionCallContext> context = Thread.GetData(_ThreadConnectionSlot) as List<ConnectionCallContext>;
					if (context == null)
						Thread.SetData(_ThreadConnectionSlot, context = new List<ConnectionCallContext>());
					context.Add(new ConnectionCallContext(this));
				}

				RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, "Open", 1);
			}
		}

		/// <summary>
		/// Gets the name of the current database or the name of the database to be used after a connection is opened.
		/// </summary>
		/// <returns>The name of the current database or the name of the database to be used after a connection is opened. The default value is an empty string.</returns>
		public string Database()
		{
			// Upper-cased, like Server and ServerVersion, so callers get case-normalised names.
			return _dbConnection.Database.ToUpper();
		}

		/// <summary>
		/// Gets the name of the database server to which to connect.
		/// </summary>
		/// <returns>The name of the database server to which to connect. The default value is an empty string.</returns>
		public string Server()
		{
			return _dbConnection.DataSource.ToUpper();
		}

		/// <summary>
		/// Gets a string that contains the version of the instance of the server to which the client is connected
		/// </summary>
		/// <returns>A string that contains the version of the instance of the server to which the client is connected.</returns>
		public string ServerVersion()
		{
			return _dbConnection.ServerVersion.ToUpper();
		}

		public bool IsTimeoutException(DbException ex)
        {
            // SqlClient reports a client-side command timeout as error number -2. Any other
            // provider's exception yields false.
            return (ex is SqlException && (ex as SqlException).Number == -2);
        }
		#endregion

		#region Basic properties

		public string Provider { get { return _provider; } }

		public string ConnectionString { get { return _connectionString; } }

		public bool UseServerTimeZone { get { return _useServerTimeZone; } }
		
		public DbTransaction Transaction { get { return _transaction; } }

		public string ApplicationID { get { return _tenantId; } }

		public string CurrentRole { get { return _currentRole; } }

		public string LoginID { get { return _loginId; } }

		public string SessionID { get { return _sessionId; } }

		public ExecutionMode Mode { get { return _executionMode; } }

		/// <summary>
		/// Sets SQL execution mode:
		///  - execution if a regular SQL query against related database
		///  - DDL execution mode indicates that SQL queries are DDL and that they are going to make changes in the database definition
		///  - limited DDL execution mode indicates that SQL queriesare DDL, but only some DDL changes are allowed (for example - sp_fulltext_table is not allowed because it cannot be rolled back correctly) 
		/// </summary>
		/// <param name="mode">New execution mode</param>
		/// <exception cref="InvalidOperationException">Thrown if the mode is being changed within transaction</exception>
		public bool SetExecutionMode(ExecutionMode mode)
		{
			// Returns false before the transaction check, so re-setting the current mode inside a
			// transaction is allowed, while changing it there throws.
			if (_executionMode == mode)
			{
				return false;
			}
            if (_transaction != null)
            {
                throw new System.InvalidOperationException("Cann't change execution mode within a transaction.");
            }
			_executionMode = mode;
			return true;
		}

		#endregion

		#region State

		/// <summary>
		/// NeedOpen is an alias with the same value as Open (0), so passing it to a constructor
		/// opens the connection.
		/// </summary>
		public enum State : int
		{
			Open,
			Closed,
			NeedOpen = Open
		}

		#endregion

		#region Events and Event Handlers

		private Action transactionComplete;
		/// <summary>
		/// Outside a transaction the handler runs immediately and is not stored. Inside one it is
		/// queued until DisposeTransaction. Remove only affects queued handlers.
		/// </summary>
		public event Action TransactionComplete
		{
			add
			{
				if (IsInsideTransaction())
				{
					transactionComplete += value;
				}
				else
				{
					value();
				}
			}

			remove
			{
				transactionComplete -= value;
			}
		}

		/// <summary>
		/// Invokes and then clears the queue, so each queued handler runs once per transaction.
		/// </summary>
		internal void OnTransactionDispose()
		{
			if (transactionComplete != null)
			{
				transactionComplete();
				transactionComplete = null;
			}
		}
		#endregion

		#region SQL Direct Connection

		public static void ClearAllPools()
		{
			// Affects every Microsoft.Data.SqlClient pool in the process, not just this
			// connection's.
			SqlConnection.ClearAllPools();
		}

		#region Connection leak diagnostics

		private static readonly object _ThreadConnectionSlotLock = new Object();
		private static LocalDataStoreSlot _ThreadConnectionSlot = null;
		private static AsyncLocal<object> _ThreadConnectionSlotAsync = null;

		/// <summary>
		/// A one-way switch. The first call allocates both the thread slot and the async-local slot
		/// and returns true, and later calls return false. Until it is called, opens are not
		/// recorded and the counting methods return 0.
		/// </summary>
		public static bool EnableConnectionLeakTracking()
		{
			lock(_ThreadConnectionSlotLock)
			{
				if(_ThreadConnectionSlot != null)
				{
					return false;
				}

				if (_ThreadConnectionSlot == null)
				{
					_ThreadConnectionSlot = Thread.AllocateDataSlot();
					_ThreadConnectionSlotAsync = new AsyncLocal<object>();

					return true;
				}
			}		
			return false;
		}

		/// <summary>
		/// Counts every entry, including ones whose connection was collected without being closed.
		/// </summary>
		public static int GetCurrentThreadOpenConnectionsCount()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlot != null) ? Thread.GetData(_ThreadConnectionSlot) as List<ConnectionCallContext> : null);
			if (context != null)
			{
				return context.Count;
			}

			return 0;
		}

		/// <summary>
		/// True when any still-reachable connection recorded on this thread has an active real
		/// transaction.
		/// </summary>
		public static bool IsCurrentThreadHasOpenTransaction()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlot != null) ? Thread.GetData(_ThreadConnectionSlot) as List<ConnectionCallContext> : null);

			for (int i = 0; context != null && i < context.Count; i++)
			{
				IConnection ctxConnection = null;
				if (context[i].Connection.TryGetTarget(out ctxConnection) && ctxConnection != null && ctxConnection.IsInsideTransaction())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns one call-stack line per recorded open, which is empty when stack capture is off,
		/// then empties the list. It returns null when nothing is recorded. The connections
		/// themselves stay open.
		/// </summary>
		public static string ClearCurrentThreadOpenConnectionsTracking()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlot != null) ? Thread.GetData(_ThreadConnectionSlot) as List<ConnectionCallContext> : null);
			if (context == null || context.Count == 0)
			{
				return null;
			}

			StringBuilder outputBuffer = new StringBuilder();

			for (int i = 0; i < context.Count; i++)
			{
				outputBuffer.AppendLine(context[i].CallStack);
			}

			context.Clear();

			return outputBuffer.ToString();
		}

		#endregion

		public DbConnection GetSQLConnection()
		{
			return _dbConnection;
		}

		public DbTransaction GetSQLTransaction()
		{
			return _transaction;
		}

		/// <summary>
		/// Opens an arbitrary DbConnection and silently skips a null one. A failure is logged only
		/// when a context is given, and it is always rethrown as DbConnectionException.
		/// </summary>
		public static void OpenConnection(DbConnection dbConnection, ISessionContext context)
		{
			try
			{
				if (dbConnection != null)
				{
					dbConnection.Open();
				}
			}
			catch (Exception exc)
			{
				if (context != null && CanEnterLog())
				{
					try
					{
						LoggingContext logContext = LoggingContext.FromHttpContext(context.GetHttpContext());
						_logger.LogFatal("DAT-LYR-000151", SubSystemID.DLL_ACCESS, logContext, exc, exc.Message + Environment.NewLine, (string)null);
					}
					finally
					{
						LeaveLog();
					}
				}
				throw new DbConnectionException("Failed to open connection to database. Check credential and privilege details. " + exc.Message);
			}
		}

		/// <summary>
		/// Null or empty values are returned unchanged. Examples: "abc" stays abc, "a;b" becomes
		/// 'a;b', and O'Neil becomes 'O''Neil'. Embedded single quotes are doubled first, then any
		/// value that had a quote, ';' or '=' is wrapped in single quotes.
		/// </summary>
		public static string EscapeConnectionStringValue(string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}

			bool includesQuote = (value.IndexOf('\'') >= 0);
			if (includesQuote)
			{
				value = value.Replace("'", "''");
			}

			if (!includesQuote
				&& value.IndexOf(';') < 0
				&& value.IndexOf('=') < 0
				)
			{
				return value;
			}
			else
			{
				return "'" + value + "'";
			}
		}
		#endregion

		#region Sql connection logging

		/// <summary>
		/// On success it increments the counter, so every true result must be paired with exactly
		/// one LeaveLog, as the finally blocks do.
		/// </summary>
		internal static bool CanEnterLog()
		{
			if (_NestLevel > 0)
			{
				return (false);
			}
			_NestLevel++;
			return true;
		}
		internal static void LeaveLog()
		{
			_NestLevel--;
		}

		#endregion

		/// <summary>
		/// Same flow as Open, but it uses the async-local logging guard and records the connection
		/// in the async-local tracking list.
		/// </summary>
		public async Task OpenAsync()
		{
			if (State.Open != _state)
			{
				try
				{
					await _dbConnection.OpenAsync();
					_state = State.Open;
				}
				catch (Exception exc)
				{
					if (CanEnterLogAsync())
					{
						try
						{
							LoggingContext context = ConnectionLoggingContext.Get(this);
							_logger.LogFatal("DAT-LYR-000150", SubSystemID.DLL_ACCESS, context, exc, exc.Message + Environment.NewLine, (string)null);
						}
						finally
						{
							LeaveLogAsync();
						}
					}

					throw new DbConnectionException("Failed to open connection to database. Check credential and privilege details. " + exc.Message);
				}

				if (_ThreadConnectionSlotAsync != null)
				{
					List<ConnectionCallContext> context = _ThreadConnectionSlotAsync.Value as List<ConnectionCallContext>;
					if (context == null)
						_ThreadConnectionSlotAsync.Value = context = new List<ConnectionCallContext>();
					context.Add(new ConnectionCallContext(this));
				}

				RollupTenantCounter.AddCount(this.ApplicationID, CounterObjectName, "Open", 1);
			}
		}

		#region Sql connection logging

		internal static bool CanEnterLogAsync()
		{
			if (_NestLevelAsync.Value > 0)
			{
				return (false);
			}
			_NestLevelAsync.Value++;
			return true;
		}
		internal static void LeaveLogAsync()
		{
			_NestLevelAsync.Value--;
		}

		#endregion

		#region Connection leak diagnostics

		public static int GetCurrentThreadOpenConnectionsCountAsync()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlotAsync != null) ? _ThreadConnectionSlotAsync.Value as List<ConnectionCallContext> : null);
			if (context != null)
			{
				return context.Count;
			}

			return 0;
		}

		public static bool IsCurrentThreadHasOpenTransactionAsync()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlotAsync != null) ? _ThreadConnectionSlotAsync.Value as List<ConnectionCallContext> : null);

			for (int i = 0; context != null && i < context.Count; i++)
			{
				IConnection ctxConnection = null;
				if (context[i].Connection.TryGetTarget(out ctxConnection) && ctxConnection != null && ctxConnection.IsInsideTransaction())
				{
					return true;
				}
			}

			return false;
		}

		public static string ClearCurrentThreadOpenConnectionsTrackingAsync()
		{
			List<ConnectionCallContext> context = ((_ThreadConnectionSlotAsync != null) ? _ThreadConnectionSlotAsync.Value as List<ConnectionCallContext> : null);
			if (context == null || context.Count == 0)
			{
				return null;
			}

			StringBuilder outputBuffer = new StringBuilder();

			for (int i = 0; i < context.Count; i++)
			{
				outputBuffer.AppendLine(context[i].CallStack);
			}

			context.Clear();

			return outputBuffer.ToString();
		}

		#endregion



		/// <summary>
		/// Never opens the connection. CreateAsync uses it and opens afterwards. The identity
		/// fields are left null.
		/// </summary>
		public Connection(ConnectionParams connectionParams, bool isasync)
		{
			if (connectionParams is null)
			{
				throw new ArgumentNullException(nameof(connectionParams), "ConnectionParams object is required.");
			}

			string provider = connectionParams.Provider;
			if (String.Compare(provider, Microsoft.Data.SqlClient.SqlClientFactory.Instance.GetType().Namespace, StringComparison.OrdinalIgnoreCase) == 0)
			{
				provider = ProviderFactoryName;
			}

			this._provider = provider;
			this._useServerTimeZone = connectionParams.UseServerTimeZone;

			_connectionString = connectionParams.ConnectionString;

			DbProviderFactory dbFactory = DbProviderFactoryUtils.GetDbProviderFactory(provider);
			_dbConnection = dbFactory.CreateConnection();
			_dbConnection.ConnectionString = _connectionString;


			_tenantId = connectionParams.TenantId;

			if(isasync)
			{
				//We cannot use contexts -async options outside of Asp.net context
				this._loginId = null;
				this._sessionId = null;
				this._currentRole = null;
			}			
		}

		private async Task<Connection> InitializeAsync()
		{

			await this.OpenAsync();
			return this;
		}

		/// <summary>
		/// Constructs without blocking on I/O and then awaits the open. If opening fails, the
		/// DbConnectionException propagates and no connection is returned.
		/// </summary>
		public static async Task<Connection> CreateAsync(ConnectionParams connectionParams)
		{
			Connection connection = new Connection(connectionParams, true);
			return await connection.InitializeAsync();
		}

		#region Private Implementation

		/// <summary>
		/// The weak reference keeps tracking from holding connections alive. The stack is captured
		/// only when the setting EnableConnectionOpenStackTrace equals "True" ignoring case, and
		/// that setting is read on every open.
		/// </summary>
		private sealed class ConnectionCallContext
		{
			public readonly WeakReference<IConnection> Connection;
			public readonly string CallStack;

			public ConnectionCallContext(IConnection connection)
			{
				Connection = new WeakReference<IConnection>(connection);
				CallStack = (String.Compare(_config.GetValue("EnableConnectionOpenStackTrace"), "True", true) == 0) ? new StackTrace(false).ToString() : "";
			}
		}

		/// <summary>
		/// Touches only the metadata caches, not the database. Commit discards the saved entries.
		/// Rollback replays them: a saved null removes the key, and any other value overwrites the
		/// cached entry. Dispose does nothing.
		/// </summary>
		class ValidatorTransactionImpl : ITransaction
		{
			private readonly Revisions.R1.MetaDataRepository.ValidatorRestoreCachingStrategy _restoreCache;
			private readonly Revisions.R1.MetaDataRepository.ValidatorVirtualCachingStrategy _virtualCache;

			public ValidatorTransactionImpl(IConnection conn)
			{
				_virtualCache = (Meta.Writable as Revisions.R1.MetaDataRepository)?.VirtualCachingStrategy;
				_restoreCache = new Revisions.R1.MetaDataRepository.ValidatorRestoreCachingStrategy();
			}

			public void Commit()
			{
				if (_restoreCache != null)
				{
					_restoreCache.Clear();
				}
			}

			public void Dispose()
			{
			}

			public void Rollback()
			{
				if (_restoreCache != null)
				{
					_restoreCache.RestoreCache.ForEach(item =>
					{
						if (item.Value == null)
						{
							_virtualCache.VirtualCache.TryRemove(item.Key, out _);
						}
						else
						{
							_virtualCache.Update(item.Key, item.Value);
						}
					});

					_restoreCache.Clear();
				}
			}
		}

		/// <summary>
		/// Every member is empty, so a nested caller's commit, rollback or dispose leaves the outer
		/// transaction untouched.
		/// </summary>
		class NestedTransactionImpl : ITransaction
		{
			#region ITransaction Members

			public void Commit()
			{
			}

			public void Rollback()
			{
			}

			public void Dispose()
			{
			}

			#endregion
		}

		class TransactionImpl : ITransaction
		{
			private readonly Connection _connection;

			public TransactionImpl(IConnection connection)
			{
				_connection = (Connection)connection;
				// Stored on the connection so CreateCommand attaches it to new commands and
				// IsInsideTransaction reports true.
				_connection._transaction = _connection._dbConnection.BeginTransaction();
			}

			#region ITransaction Members

			public void Commit()
			{
				// Acts only while the transaction is still active, so a second Commit or Rollback
				// is a no-op. Dispose clears the transaction and fires the handlers before the
				// counter is incremented.
				if (_connection._transaction != null)
				{
					_connection._transaction.Commit();
					this.Dispose();
					RollupTenantCounter.AddCount(this._connection.ApplicationID, CounterObjectName, "TransactionCommit", 1);
				}
			}

			public void Rollback()
			{
				if (_connection._transaction != null)
				{
					_connection._transaction.Rollback();
					this.Dispose();
					RollupTenantCounter.AddCount(this._connection.ApplicationID, CounterObjectName, "TransactionRollback", 1);
				}
			}

			public void Dispose()
			{
				// Releases the transaction without committing, clears it and runs the queued
				// TransactionComplete handlers.
				_connection.DisposeTransaction();
			}
            #endregion
		}

		#endregion
	}

	/// <summary>
	/// Thrown by Open, OpenAsync and OpenConnection when the underlying open fails.
	/// </summary>
	[Serializable]
	public sealed class DbConnectionException : DbException
	{
		public DbConnectionException() : base() { }
		public DbConnectionException(string message) : base(message) { }
		public DbConnectionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public DbConnectionException(string message, Exception inner) : base(message, inner) { }
		public DbConnectionException(string message, int error) : base(message, error) { }
	}


	/// <summary>
	/// Concrete implementation of the IConnectionFactory interface. Creates SQL Server connection as IConnection interface object
	/// </summary>
	/// <see cref="DataLayer.IConnectionFactory">IConnectionFactory interface</see>
	public class ConnectionFactory : IConnectionFactory
	{

		/// <summary>
		/// Creates connection instance
		/// </summary>
		/// <param name="context">Session context to identify tenant account</param>
		/// <returns>New SQL Server specific connection object</returns>
		public IConnection CreateConnection(ISessionContext context)
        {
            // Returns an already open connection, because this constructor opens and then runs the
            // tag check.
            return new Connection(context);
            
        }
	}
}
