/*
 * Wraps a DbCommand whose SQL a subclass writes through BuildSQL, then runs it, times it, counts
 * it per tenant and turns database errors into this layer's own exception types.
 * CheckCreateCommandAndParameters builds the DbCommand lazily: it fixes the SQL text, creates one
 * named DbParameter per SQLParameter and picks a timeout. ApplyParameters then copies the current
 * values into those parameters before each non-query run. Once the DbCommand exists, the
 * connection and SQL are locked until Dispose, Close or Cancel drops it. Each DbException caught
 * while running goes to HandleDbException, which tags it, logs it unless the table is Logs, and
 * always throws.
 */
using Logging;
using Logging.Counters;
using DataLayer.Logging;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS;
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ServiceManager.Logging;

namespace DataLayer
{
    public abstract partial class Command
      : IDisposable
    {
        /// <summary>
        /// Cache of sys.messages rows, keyed by language id and then by message id. It is held by
        /// this command instance, so it lives only as long as the command. Only rows that were
        /// found are stored.
        /// </summary>
        private ConcurrentDictionary<Int16, ConcurrentDictionary<Int32, SqlServerError>> s_SqlServerError
            = new ConcurrentDictionary<Int16, ConcurrentDictionary<int, SqlServerError>>();
        // set while this thread reads sys.messages: a failure of that query is not looked up there again
        [ThreadStatic]
        private static bool s_readingSqlServerError;
        /// <summary>
        /// Severity and text of one sys.messages row, plus a localized category from
        /// GetErrorTypeBySeverity. The category is null when the severity is outside 11 to 15.
        /// </summary>
        private class SqlServerError
        {
            public Int32 Severity;
            public string Error;
            public string ErrorType;
        }

        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Timeout override for the async path. An AsyncLocal value flows into awaited
        /// continuations and child tasks, unlike the [ThreadStatic] field, which stays on one
        /// thread.
        /// </summary>
        private static AsyncLocal<object> ThreadLevelCommandTimeoutAsync = new AsyncLocal<object>();

        public static Action<string, string, string, long> EventCounter = null;

        /// <summary>
        /// Null until CheckCreateCommandAndParameters runs, and null again after Dispose, Close or
        /// Cancel. Whether it is null decides if the connection and SQL may still change.
        /// </summary>
        protected DbCommand DbCommand;

        /// <summary>Get default command timeout from app config settings (seconds).</summary>
        /// <returns>Default command timeout seconds.</returns>
        public static int GetQueryTimeout()
        {
            // If the setting is missing or not a number, TryParse leaves this at 0, which falls
            // below 5 and so yields 60.
            int timeout;
            Int32.TryParse(ConfigurationManager.AppSettings["DMLQueryTimeout"] ?? "", out timeout);
            // Allowed range is 5 to 3600 seconds. For example "30" returns 30, while "2" or "7200"
            // returns 60. The setting is read again on every call.
            if (timeout < 5 || timeout > 3600)
                return 60;
            return timeout;
        }

        /// <summary>
        /// Set command timeout for the current thread. If provided seconds is below 
        /// <see cref="Command.GetQueryTimeout"/>, threadwise setting will be cancelled.
        /// </summary>
        /// <param name="seconds">Command timeout for the current thread.</param>
        public static void SetThreadLevelCommandTimeout(int seconds)
        {
            // Values below the configured default clear the override instead of lowering the
            // timeout. With a default of 60, passing 30 stores null and passing 120 stores 120.
            // This affects only commands created or re-timed on this thread through the non-async
            // path.
            ThreadLevelCommandTimeout = (seconds < GetQueryTimeout()) ? null : (object)seconds;
        }

        [ThreadStatic]
        static object ThreadLevelCommandTimeout = null;
        /// <summary>
        /// Returns the per-thread override if one is set, otherwise the configured default.
        /// </summary>
        static int GetThreadLevelCommandTimeout()
        {
            return (ThreadLevelCommandTimeout == null) ? GetQueryTimeout() : (int)ThreadLevelCommandTimeout;
        }

        protected Command()
        {
        }

        /// <summary>
        /// Writes the SQL text and its SQLParameters into the builder. It is called once, when the
        /// DbCommand is first created.
        /// </summary>
        public abstract void BuildSQL(SQLBuilder b);
        public abstract string PrimaryTableName { get; }
        /// <summary>
        /// When true, failures on null values, duplicate keys and unique constraints are not logged
        /// as fatal. The exceptions are still thrown, so the caller must catch them.
        /// </summary>
        public bool IsCallerHandlingSqlConstraintExceptions { protected get; set; }
        public bool InMemoryValidator { get; set; }
        public bool SkipMemoryValidatorWarnings { get; set; }

        IConnection m_connection;

        /// <summary>
        /// The setter throws once the DbCommand exists. Changing the connection then would leave
        /// the command bound to the old one.
        /// </summary>
        public IConnection Connection
        {
            get { return m_connection; }
            set
            {
                VerifyChangeConnection();
                m_connection = value;
            }
        }

        internal void VerifyChangeConnection()
        {
            if (DbCommand != null)
                throw new SaaSDbException(S._E("DataLayer.Command:can't change connection for a command after it's executed"));
        }
        /// <summary>
        /// Throws once the DbCommand exists, because the SQL text is taken from BuildSQL only when
        /// the command is created.
        /// </summary>
        internal void VerifyChangeSQL()
        {
            if (DbCommand != null)
                throw new SaaSDbException(S._E("DataLayer.Command: can't change SQL command after it's executed"));
        }

        int? m_timeout = null;
        /// <summary>
        /// Null means "no explicit timeout": the thread or async override applies, and otherwise
        /// the config default. If the command already exists, the new value is applied at once.
        /// Setting null at that point uses the config default, not the thread override.
        /// </summary>
        public int? Timeout
        {
            get { return m_timeout; }
            set
            {
                m_timeout = value;

                if (DbCommand != null)
                {
                    DbCommand.CommandTimeout = value ?? GetQueryTimeout();
                }
            }
        }

        List<SQLParameter> _parameters;
        List<SQLParameter> _customParameters;

        /// <summary>
        /// Created empty on first read. The private setter copies the given sequence into a new
        /// list.
        /// </summary>
        internal IEnumerable<SQLParameter> Parameters
        {
            get { return _parameters ?? (_parameters = new List<SQLParameter>()); }
            private set { _parameters = value.ToList(); }
        }

        /// <summary>
        /// Extra parameters that are appended after the builder's parameters each time the
        /// DbCommand is built.
        /// </summary>
        internal IEnumerable<SQLParameter> CustomParameters
        {
            get { return this._customParameters ?? (this._customParameters = new List<SQLParameter>()); }
        }

        /// <summary>creates command and set parameters depending on use.</summary>
        /// <param name="isAsync">if true, then create command which is internally used in ExecuteAsync method,
        /// CommandTimeout value is created from ThreadLevelCommandTimeoutAsync set to corresponce with asnyc tasks.</param>
        internal void CheckCreateCommandAndParameters(bool isAsync = false)
        {
            // A connection must be assigned first, because it creates the DbCommand.
            if (m_connection == null)
                throw new SaaSDbException(S._E("DataLayer.Command.CreateCommand: Connection is null"));

            // The SQL is built only on the first call. Later calls only refresh the timeout.
            if (DbCommand == null)
            {
                var builder = new SQLBuilder();
                this.BuildSQL(builder);
                var sql = builder.ToString();

                DbCommand = m_connection.CreateCommand();
                this.DbCommand.CommandText = sql;
                this.DbCommand.CommandType = System.Data.CommandType.Text;

                // This replaces the whole list, so parameters added through AddParameter before
                // this point are dropped. Custom parameters survive because they are kept apart
                // and appended right after.
                this.Parameters = builder.Parameters;
                if (this.CustomParameters.Any())
                {
                    this.AddParameters(this.CustomParameters);
                }

                // Each DbParameter gets only a name and an input direction here. Its value and any
                // DbType are set per run by ApplyParameters, which finds it by this name.
                foreach (SQLParameter p in Parameters)
                {
                    DbParameter dbParameter = DbCommand.CreateParameter();
                    dbParameter.Direction = ParameterDirection.Input;
                    dbParameter.ParameterName = p.Name;
                    DbCommand.Parameters.Add(dbParameter);
                }
            }

            // The timeout is recomputed on every call, even for an existing command. An explicit
            // Timeout wins; otherwise the async or thread override is used, falling back to
            // DMLQueryTimeout.
            if (isAsync)
            {
                DbCommand.CommandTimeout = m_timeout ?? GetThreadLevelCommandTimeoutAsync();
            }
            else
            {
                DbCommand.CommandTimeout = m_timeout ?? GetThreadLevelCommandTimeout();
            }
        }

        /// <summary>
        /// Null is ignored. Without a DbCommand, the item is overwritten when the command is built;
        /// otherwise ApplyParameters still reads it, but it has no DbParameter of its own.
        /// </summary>
        internal void AddParameter(SQLParameter parameter)
        {
            if (parameter == null)
                return;
            if (this._parameters == null)
                this._parameters = new List<SQLParameter>();
            this._parameters.Add(parameter);
        }

        internal void AddParameters(IEnumerable<SQLParameter> addParams)
        {
            if (addParams == null)
            {
                return;
            }
            if (this._parameters == null)
            {
                this._parameters = new List<SQLParameter>();
            }
            this._parameters.AddRange(addParams);
        }
        /// <summary>
        /// Appends to any earlier custom parameters rather than replacing them. Null is ignored.
        /// </summary>
        internal void SetCustomParameters(IEnumerable<SQLParameter> addParams)
        {
            if (addParams == null)
            {
                return;
            }
            if (this._customParameters == null)
            {
                this._customParameters = new List<SQLParameter>();
            }
            this._customParameters.AddRange(addParams);
        }
        /// <summary>
        /// Requires the DbCommand to exist with a DbParameter for every name in Parameters. Values
        /// are read afresh from each SQLParameter on every run.
        /// </summary>
        internal void ApplyParameters(bool useServerTimeZone)
        {
            // set parameter values in SQLParameter to DbParameters in DbCommand
            foreach (SQLParameter p in Parameters)
            {
                DbParameter dbParamToSet = DbCommand.Parameters[p.Name];
                object val = p.GetValue();
                // A null value becomes DBNull.Value, which leaves the DbType unset.
                if (val == null)
                    val = DBNull.Value;
                else
                {
                    // Decimals are marked as DbType.Decimal explicitly.
                    if (val is decimal)
                    {
                        dbParamToSet.DbType = DbType.Decimal;
                    }
                    else if (val is string && IsAnsiString((string)val))
                    {
                        dbParamToSet.DbType = DbType.AnsiString;
                    }
                }

                // Every value, DBNull included, goes through AdjustDateTimeForWriting with the
                // connection's server-time-zone flag before it is assigned.
                dbParamToSet.Value = DateTimeConversions.AdjustDateTimeForWriting(val, useServerTimeZone);
            }
        }
        public string GetSQL()
        {
            // Builds the DbCommand if needed. From then on the connection and SQL are locked, and
            // a null connection throws here.
            CheckCreateCommandAndParameters();
            return DbCommand.CommandText;
        }
        /// <summary>
        /// Returns the SQL with parameter values written in as quoted literals, for display.
        /// </summary>
        public string GetDARSQLString()
        {
            //can only print with parameters if SQLBuilder is used
            string sql = GetSQL();
            // Only a name followed directly by "," or ")" is replaced. So "@p1," does not match
            // inside "@p10,". For example "(@p1)" with the value 5 becomes "('5')", and a null
            // value becomes ''. A name followed by a space or ending the text is left as it is.
            foreach (SQLParameter p in Parameters)
            {
                sql = sql.Replace(p.Name + ",", "'" + p.GetValue()?.ToString() + "',");
                sql = sql.Replace(p.Name + ")", "'" + p.GetValue()?.ToString() + "')");
            }
            return sql;
        }

        #region IDisposable Members
        /// <summary>
        /// Cancels any running work before disposing. Clearing DbCommand unlocks the connection and
        /// SQL, and the next run rebuilds the command.
        /// </summary>
        public virtual void Dispose()
        {
            if (DbCommand != null)
            {
                DbCommand.Cancel();
                DbCommand.Dispose();
                DbCommand = null;
            }
        }

        /// <summary>
        /// Disposes without cancelling first. After this the next run rebuilds the command from
        /// BuildSQL.
        /// </summary>
        public virtual void Close()
        {
            if (DbCommand != null)
            {
                DbCommand.Dispose();
                DbCommand = null;
            }
        }

        /// <summary>
        /// Attempts to cancel the Command. If the cancellation fails, no exception is thrown.
        /// </summary>
        public virtual void Cancel()
        {
            if (DbCommand != null)
            {
                DbCommand.Cancel();
                DbCommand.Dispose();
                DbCommand = null;
            }
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Order matters here. The command is built, then the values are applied, then the
        /// transaction is attached and checked, then the run is counted, timed and checked against
        /// the log thresholds.
        /// </summary>
        protected int ExecuteCommand()
        {
            try
            {
                CheckCreateCommandAndParameters();
                ApplyParameters(m_connection.UseServerTimeZone);

                DbCommand.Transaction = this.Connection.Transaction;
                // A DbTransaction whose Connection is null is no longer usable, so the command
                // stops here with a SaaSDbException. This is not a DbException and so is not
                // passed to HandleDbException.
                if (m_connection.Transaction != null && m_connection.Transaction.Connection == null)
                {
                    throw new SaaSDbException(S._E("The command was intended to execute in a transaction, "
                        + "but the transaction has been aborted. Command: {0}.", null, DbCommand.CommandText));
                }

                // Counted before execution, so runs that fail are counted too.
                AddEventCount(Connection.ApplicationID);

                LogTimerHelper timer = new LogTimerHelper("Command.ExecuteCommand");

                // In Insert mode the statement is built, counted and timed but not sent to the
                // database, and 0 rows are reported.
                int ret = (Connection.Mode == ExecutionMode.Insert)
                    ? 0
                    : DbCommand.ExecuteNonQuery();

                timer.EndTiming();

                // A value of 0 means the setting has not been read yet. A missing or invalid
                // setting turns into int.MaxValue, which switches the warning off. A configured
                // "0" stays 0, so it is read again each time and any run over 0 ms warns.
                if (_nonQueryLogWarnThreshold == 0 &&
                    !int.TryParse(ConfigurationManager.AppSettings["DatalayerNonQueryWarnTime"], out _nonQueryLogWarnThreshold))
                {
                    _nonQueryLogWarnThreshold = int.MaxValue;
                }
                // An error is logged only when a run takes over 180000 ms and its timeout is 0 (no
                // limit) or above the config default. With a default of 60, a 200000 ms run at
                // timeout 300 logs an error. The same run at timeout 60 skips to the warning
                // branch, which fires if the run exceeds the threshold.
                if (timer.TotalMS > 180000 && (DbCommand.CommandTimeout == 0 || DbCommand.CommandTimeout > Command.GetQueryTimeout())) //exclude long trans for insert logs statement
                {
                    if (!IsInsertLogsStatement)
                    {
                        _logger.LogError("DAT-LYR-000100", SubSystemID.DATALAYER,
                        ConnectionLoggingContext.Get(this.Connection), 
                        $"--Ta1ble={this.PrimaryTableName},Time={timer.TotalMS}:{Environment.NewLine}{DbCommandFormatter.CommandAndParameters(DbCommand)}.");
                    }
                    
                }
                else if (timer.TotalMS > _nonQueryLogWarnThreshold && !IsInsertLogsStatement)
                {
                    _logger.LogWarn("DAT-LYR-000101", SubSystemID.DATALAYER,
                        ConnectionLoggingContext.Get(this.Connection), 
                        $"--Table={this.PrimaryTableName},Time={timer.TotalMS}:{Environment.NewLine}{DbCommandFormatter.CommandAndParameters(DbCommand)}.");
                }
                return ret;
            }
            catch (DbException e)
            {
                HandleDbException(e);
                // HandleDbException throws on every path, so this return is never reached.
                return 0;
            }
        }

        /// <summary>
        /// Same steps as ExecuteCommand, except that the timeout override comes from the async-flow
        /// value and not from the thread-static one.
        /// </summary>
        protected async Task<int> ExecuteCommandAsync()
        {
            try
            {
                this.CheckCreateCommandAndParameters(true);
                this.ApplyParameters(this.m_connection.UseServerTimeZone);

                DbCommand.Transaction = this.Connection.Transaction;
                if (this.m_connection.Transaction != null && m_connection.Transaction.Connection == null)
                {
                    throw new SaaSDbException(S._E("The command was intended to execute in a transaction, "
                        + "but the transaction has been aborted. Command: {0}.", null, DbCommand.CommandText));
                }

                this.AddEventCount(this.Connection.ApplicationID);

                var timer = new LogTimerHelper("Command.ExecuteCommand");

                int ret = (
                    this.Connection.Mode == ExecutionMode.Insert)
                    ? 0
                    : await DbCommand.ExecuteNonQueryAsync();

                timer.EndTiming();

                if (_nonQueryLogWarnThreshold == 0 &&
                    !int.TryParse(ConfigurationManager.AppSettings["DatalayerNonQueryWarnTime"], out _nonQueryLogWarnThreshold))
                {
                    _nonQueryLogWarnThreshold = int.MaxValue;
                }

                // Same thresholds as the synchronous path: over 180000 ms with an unlimited
                // timeout or one above the default logs an error, and otherwise a run over
                // DatalayerNonQueryWarnTime logs a warning.
                if (timer.TotalMS > 180000 &&
                    (DbCommand.CommandTimeout == 0 || DbCommand.CommandTimeout > Command.GetQueryTimeout()))
                    //exclude long trans for InsertLogs s/p
                {
                    if (!IsInsertLogsStatement)
                    {
                        _logger.LogError("DAT-LYR-000100", SubSystemID.DATALAYER,
                            ConnectionLoggingContext.Get(this.Connection),
                            $"--Ta1ble={this.PrimaryTableName},Time={timer.TotalMS}:{Environment.NewLine}{DbCommandFormatter.CommandAndParameters(DbCommand)}.");
                    }
                }
                else if (timer.TotalMS > _nonQueryLogWarnThreshold && !IsInsertLogsStatement)
                {
                    _logger.LogWarn("DAT-LYR-000101", SubSystemID.DATALAYER,
                        ConnectionLoggingContext.Get(this.Connection),
                        $"--Table={this.PrimaryTableName},Time={timer.TotalMS}:" +
                        $"{Environment.NewLine}{DbCommandFormatter.CommandAndParameters(this.DbCommand)}.");
                }

                return ret;
            }
            catch (DbException e)
            {
                HandleDbException(e);
                // Never reached, because HandleDbException always throws.
                return 0;
            }
        }

        /// <summary>
        /// Does not build the command or apply values. The caller must have run
        /// CheckCreateCommandAndParameters and ApplyParameters first, or DbCommand is null here.
        /// </summary>
        protected DbDataReader ExecuteReaderInternal()
        {
            try
            {
                AddEventCount(Connection.ApplicationID);

                var reader = DbCommand.ExecuteReader();
                
                return reader;
            }
            catch (DbException e)
            {
                HandleDbException(e);
                return null;
            }
        }

        /// <summary>
        /// Async form with the same precondition: the DbCommand must already be built and filled in
        /// by the caller.
        /// </summary>
        protected async Task<DbDataReader> ExecuteReaderInternalAsync()
        {
            try
            {
                AddEventCount(Connection.ApplicationID);

                var reader =await DbCommand.ExecuteReaderAsync();

                return reader;
            }
            catch (DbException e)
            {
                HandleDbException(e);
                return null;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Captures the first single-quoted text followed by a comma. In "Cannot insert the value
        /// NULL into column 'Name', table ..." that is Name.
        /// </summary>
        private static Regex _rexNullValueException = new Regex(@"'(?<column>[^']+)',");
        /// <summary>
        /// For "... object 'dbo.Account' with unique index 'Email_Unique'" this captures the table
        /// dbo.Account and the index Email_Unique.
        /// </summary>
        private static Regex _rexDuplicateKeyException = new Regex("object\\s'(?<table>[^']+)'.*?index\\s'(?<index>[^']+)'");
        /// <summary>
        /// For "Violation of PRIMARY KEY constraint ..." this captures "PRIMARY KEY", the words
        /// between "of" and "constraint".
        /// </summary>
        private static Regex _rexConstraintViolationException = new Regex(@"of\s(?<constraint>[\w\s]+)\sconstraint");
        private const int UNIQUE_INDEX_VIOLATION = 2601;
        private const int UNIQUE_CONSTRAINT_VIOLATION = 2627;
        private const int NULL_VALUE_NOT_ALLOWED = 515;
        private const int SQLEXCEPTION_DEADLOCK = 1205;
        /// <summary>
        /// Strings must be shorter than this, so 7999 characters is the longest one sent as
        /// AnsiString.
        /// </summary>
        private const int MAX_ANSI_STRING_LENGH = 8000;
        /// <summary>
        /// Shared by all commands and loaded lazily by the execute methods. Zero means "not loaded
        /// yet".
        /// </summary>
        private static int _nonQueryLogWarnThreshold = 0;

        protected const string LONG_RUNNING_QUERY_ERROR = "LongRunningQueryError";

        /// <summary>
        /// Turns a DbException into a typed exception, logs it unless the statement targets Logs,
        /// tags it with TransactionalCode.TransientSqlError and throws. Every path ends in a throw.
        /// </summary>
        private void HandleDbException(DbException ex)
        {
            // The formatted command and parameters go into each InternalMessage.
            string context = DbCommandFormatter.CommandAndParameters(DbCommand);

            // handle timeout exception
            if (m_connection.IsTimeoutException(ex))
            {
                DbTimeoutException timeoutException = new DbTimeoutException(
                    new ExceptionMessage()
                    {
                        InternalMessage = String.Format("DB timeout after {0} seconds.<br>{1}", DbCommand.CommandTimeout, context),
                        LocalizedMessage = S._S("Data access timeout error. Please try again."),
                        IsLocalized = true
                    }, ex);
                if (!IsInsertLogsStatement)
                {
                    _logger.LogFatal("DAT-LYR-000102", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), timeoutException);
                }
                TransactionalResult.SetTransactionalCode(timeoutException, TransactionalCode.TransientSqlError);
                throw timeoutException;
            }

            // handle SqlExceptions
            if (ex is Microsoft.Data.SqlClient.SqlException)
            {
                //get SQL error number
                var sqlNum = ((Microsoft.Data.SqlClient.SqlException)ex).Number;
                // Localized prefix for user messages, for example "SQL Error 2627, ".
                var preNumStr = $"{S._S("SQL Error {0}, ", sqlNum)}";

                switch (sqlNum)
                {
                    case NULL_VALUE_NOT_ALLOWED:
                        Match m = _rexNullValueException.Match(ex.Message);
                        // If the pattern does not match, the column name is empty in both
                        // messages.
                        string col = m.Success ? m.Groups["column"].Value : string.Empty;
                        NullValueException n = new NullValueException(new ExceptionMessage()
                        {
                            InternalMessage = "DB NULL value is not allowed in '" + col + "'.<br>" + context,
                            LocalizedMessage = preNumStr + S._S("Database NULL value is not allowed in '{0}'.", col),
                            IsLocalized = true
                        }, ex);

                        // Logging is skipped when the caller handles constraint errors or the
                        // table is Logs. The exception is thrown either way.
                        if (!IsCallerHandlingSqlConstraintExceptions)
                            if (!IsInsertLogsStatement)
                            {
                                _logger.LogFatal("DAT-LYR-000103", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), n);
                            }
                        TransactionalResult.SetTransactionalCode(n, TransactionalCode.TransientSqlError);
                        throw n;
                    case UNIQUE_INDEX_VIOLATION:
                        m = _rexDuplicateKeyException.Match(ex.Message);

                        // If the regex did not match, the named group's Value is an empty string,
                        // not null.
                        string uniqueIndex = m.Groups["index"]?.Value;

                        try
                        {
                            // Keeps the part after the last dot, so "dbo.Account" becomes
                            // "Account", and then appends "#" to form the metadata key.
                            var tableSplit = m.Groups["table"]?.Value?.Split('.');
                            var tableName = $"{tableSplit?.Last()}#";

                            var tmd = Meta.Readonly.Get<ITableMetaData>(tableName, 
                                new DBCommandSessionContext(m_connection));

                            // The field name is the index name up to "_Unique". For example
                            // "Email_Unique" looks up field "Email" and, if found, shows its
                            // display name in place of the index name.
                            if (tmd != null && tmd.Fields.TryGetValue(m.Groups["index"].Value.Split(new[] {"_Unique"}, StringSplitOptions.None)[0], out var field))
                            {
                                uniqueIndex = field?.DisplayName;
                            }
                        }
                        catch (NullReferenceException)
                        {
                            // A NullReferenceException during the metadata lookup is logged as a
                            // warning, and the raw index name is kept.
                            _logger.LogWarn("DAT-LYR-000109", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), "Null reference caught.");
                        }

                        // Falls back to the raw index name only when a matched field has a null
                        // display name.
                        uniqueIndex = uniqueIndex ?? m.Groups["index"]?.Value;

                        DuplicateKeyException d = new DuplicateKeyException(new ExceptionMessage()
                        {
                            InternalMessage = "DB duplicate key exception " + ex.Message + ".<br>" + context,
                            LocalizedMessage = m.Success ? preNumStr + S._S(
                                "Record could not be saved. The value entered in {0} already exists. The value for this field must be unique."
                                , uniqueIndex) : preNumStr + S._S("Database duplicate key exception"),
                            IsLocalized = true
                        }, ex);

                        if (!IsCallerHandlingSqlConstraintExceptions)
                            if (!IsInsertLogsStatement)
                            {
                                _logger.LogFatal("DAT-LYR-000104", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), d);
                            }
                        TransactionalResult.SetTransactionalCode(d, TransactionalCode.TransientSqlError);
                        throw d;
                    case UNIQUE_CONSTRAINT_VIOLATION:
                        m = _rexConstraintViolationException.Match(ex.Message);
                        ConstraintViolationException cv = new ConstraintViolationException(new ExceptionMessage()
                        {
                            InternalMessage = "DB constraint violation exception: " + ex.Message + ".<br>" + context,
                            LocalizedMessage = m.Success ? preNumStr + S._S("Database '{0}' constraint violation.", m.Groups["constraint"].Value) :
                                preNumStr + S._S("Database constraint violation."),
                            IsLocalized = true
                        }, ex);

                        // As with the other constraint cases, logging is suppressed by
                        // IsCallerHandlingSqlConstraintExceptions or the Logs table, and the
                        // exception is still thrown.
                        if (!IsCallerHandlingSqlConstraintExceptions)
                            if (!IsInsertLogsStatement)
                            {
                                _logger.LogFatal("DAT-LYR-000105", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), cv);
                            }
                        TransactionalResult.SetTransactionalCode(cv, TransactionalCode.TransientSqlError);
                        throw cv;
                    case SQLEXCEPTION_DEADLOCK:
                        DeadlockException dl = new DeadlockException(
                            new ExceptionMessage()
                            {
                                InternalMessage = "DB deadlock exception: " + ex.Message + ".<br>" + context,
                                LocalizedMessage = preNumStr + S._S("Data access deadlock error. Please try again."),
                                IsLocalized = true
                            }, ex);
                        // Deadlocks ignore IsCallerHandlingSqlConstraintExceptions and are logged
                        // unless the table is Logs.
                        if (!IsInsertLogsStatement)
                        {
                            _logger.LogFatal("DAT-LYR-000106", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), dl);
                        }
                        TransactionalResult.SetTransactionalCode(dl, TransactionalCode.TransientSqlError);
                        throw dl;
                    default:
                        // Uses the sys.messages category when the severity is between 11 and 15,
                        // and otherwise the raw server message.
                        var sqlError = GetSqlServerError(((Microsoft.Data.SqlClient.SqlException)ex).Number);
                        SaaSDbException exc = new SaaSDbException(new ExceptionMessage()
                        {
                            InternalMessage = "DB exception: " + ex.Message + ".<br>" + context
                            ,
                            LocalizedMessage = sqlError != null && sqlError.ErrorType != null
                                ? preNumStr + S._S("Data access error: {0}.", sqlError.ErrorType)
                                : preNumStr + S._S("Data access error. {0}", ex.Message),
                            IsLocalized = true
                        }, ex);
                        if (!IsInsertLogsStatement)
                        {
                            _logger.LogFatal("DAT-LYR-000107", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), exc);
                        }
                        TransactionalResult.SetTransactionalCode(exc, TransactionalCode.TransientSqlError);
                        throw exc;
                }
            }

            // handle DbExceptions
            SaaSDbException e = new SaaSDbException(new ExceptionMessage()
            {
                InternalMessage = "DB exception: " + ex.Message + ".<br>" + context,
                LocalizedMessage = S._S("Data access error. {0}", null, ex.Message),
                IsLocalized = true
            }, ex);
            if (!IsInsertLogsStatement)
            {
                _logger.LogFatal("DAT-LYR-000108", SubSystemID.DATALAYER, ConnectionLoggingContext.Get(this.Connection), e);
            }
            TransactionalResult.SetTransactionalCode(e, TransactionalCode.TransientSqlError);
            throw e;
        }

        /// <summary>
        /// Adds 1 to a per-tenant counter chosen from the command's runtime type. The table name
        /// serves as the detail where one is known, and otherwise the type name.
        /// </summary>
        private void AddEventCount(string tenantId)
        {
            TenantCounterObject counterObject;
            string counterDetail;
            Type t = GetType();
            // Insert, InsertFromQuery, Update and Delete are matched by exact type, so subclasses
            // of them skip these branches. QuerySyntax is matched with "is", so its subclasses are
            // included.
            if (t == typeof(Insert))
            {
                counterObject = TenantCounterObject.TABLEINSERT;
                counterDetail = ((Insert)this).GetTable().TableName;
            }
            else if (t == typeof(InsertFromQuery))
            {
                counterObject = TenantCounterObject.TABLEINSERT;
                // An InsertFromQuery is counted as a table insert and is read through its
                // InsertUpdate base.
                counterDetail = ((InsertUpdate)this).GetTable().TableName;
            }
            else if (t == typeof(Update))
            {
                counterObject = TenantCounterObject.TABLEUPDATE;
                counterDetail = ((Update)this).GetTable().TableName;
            }
            else if (t == typeof(Delete))
            {
                counterObject = TenantCounterObject.TABLEDELETE;
                counterDetail = ((Delete)this).GetTable().TableName;
            }
            else if (this is QuerySyntax)
            {
                counterObject = TenantCounterObject.TABLESELECT;
                counterDetail = ((QuerySyntax)this).PrimaryTableName;
            }
            else
            {
                counterObject = TenantCounterObject.COMMANDGENERICEXECUTE;
                counterDetail = GetType().Name;
            }
            RollupTenantCounter.AddCount(tenantId, counterObject, counterDetail, 1);
        }

        /// <summary>
        /// Maps a sys.messages severity of 11 to 15 to a localized category. Any other severity
        /// returns null; for example 16 gives null.
        /// </summary>
        private string GetErrorTypeBySeverity(Int32 severity)
        {
            string errorType = null;

            switch (severity)
            {
                case 11:
                    errorType = S._S("object or entity does not exist");
                    break;
                case 12:
                    errorType = S._S("potential read consistency error");
                    break;
                case 13:
                    errorType = S._S("deadlock error");
                    break;
                case 14:
                    errorType = S._S("permission error");
                    break;
                case 15:
                    errorType = S._S("syntax error");
                    break;
            }

            return errorType;
        }

        private SqlServerError GetSqlServerError(int errorId, Int16 languageId = 1033 /* English - US */)
        {
            // Gets or adds the per-language dictionary. If TryAdd loses a race, the dictionary
            // that is already stored is used.
            if (!s_SqlServerError.TryGetValue(languageId, out ConcurrentDictionary<Int32, SqlServerError> cache))
            {
                cache = new ConcurrentDictionary<Int32, SqlServerError>();
                if (!s_SqlServerError.TryAdd(languageId, cache))
                {
                    cache = s_SqlServerError[languageId];
                }
            }

            SqlServerError sqlerr = null;
            // While a sys.messages lookup is running on this thread, whatever is cached (possibly
            // null) is returned instead of querying again.
            if (cache.TryGetValue(errorId, out sqlerr) || s_readingSqlServerError)
            {
                return sqlerr;
            }

            try
            {
                s_readingSqlServerError = true;
                Query q = new Query();
                q.Connection = m_connection;
                using (q)
                {
                    q.AddTable(new QuerySyntax.Table("sys.messages"));
                    q.AddFields("severity", "text");
                    // Filters sys.messages to one message id in one language.
                    q.AddWhere(r => r.tf["message_id"] == (DataValue)errorId &&
                                    r.tf["language_id"] == (DataValue)languageId);
                    sqlerr = q.FirstOrDefault(r =>
                    {
                        // Severity is read as a byte, which matches the tinyint column in
                        // sys.messages.
                        int severity = r.tf["severity"].FetchByte().Value;
                        return new SqlServerError
                        {
                            Severity = severity,
                            Error = r.tf["text"].GetString(),
                            ErrorType = GetErrorTypeBySeverity(severity),
                        };
                    });

                    // Only rows that were found are cached, so a missing message id is queried
                    // again on each call.
                    if (sqlerr != null)
                    {
                        cache.TryAdd(errorId, sqlerr);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                s_readingSqlServerError = false;
            }

            if (sqlerr != null)
                return sqlerr;

            // English has no further fallback, so a missing message returns null.
            if (languageId == 1033) // English
                return null;

            // A non-English language with no row is retried once in the default 1033. For example
            // id 50000 in 1036 that is not found retries in 1033 and returns null if that is
            // missing too.
            return GetSqlServerError(errorId);
        }

        /// <summary>
        /// A case-sensitive exact match. Commands on Logs skip the slow-run log entries and the
        /// fatal error entries.
        /// </summary>
        private bool IsInsertLogsStatement => PrimaryTableName == "Logs";

        private bool IsAnsiString(string value)
        {
            // True only for strings shorter than 8000 characters where every character is below
            // 128.
            return value.Length < MAX_ANSI_STRING_LENGH && value.All(c => c < 128);
        }

        /// <summary>
        /// Minimal session context built from a connection for the metadata lookup in
        /// HandleDbException. Only login, application, role, session id and language members
        /// answer; the rest throw NotSupportedException.
        /// </summary>
        private class DBCommandSessionContext : ISessionContext
        {
            private const string DefaultLanguageId = "en-US";

            private readonly string _languageId;
            
            public DBCommandSessionContext(IConnection connection, string languageId = null)
            {
                Connection = connection;
                // A null or empty language falls back to "en-US". LanguageId, DefaultLanguagePack
                // and LanguagePack all return this same value.
                _languageId = string.IsNullOrEmpty(languageId) ? DefaultLanguageId : languageId;
            }
            
            public string LoginID()
            {
                return Connection.LoginID;
            }

            public string ApplicationID()
            {
                return Connection.ApplicationID;
            }

            public string CurrentRole()
            {
                return Connection.CurrentRole;
            }

            public string StagingAreaID()
            {
                throw new NotSupportedException();
            }

            public string SessionId()
            {
                return Connection.SessionID;
            }

            public string SessionKey()
            {
                throw new NotSupportedException();
            }

            public string SessionExpire()
            {
                throw new NotSupportedException();
            }

            public int SessionTZOffset()
            {
                throw new NotSupportedException();
            }

            public string LanguageId()
            {
                return _languageId;
            }

            public string NativeLanguageId()
            {
                throw new NotSupportedException();
            }

            public string DefaultLanguagePack()
            {
                return _languageId;
            }

            public string ServerURL()
            {
                throw new NotSupportedException();
            }

            public string SurveyURL()
            {
                throw new NotSupportedException();
            }

            public SessionPerks SessionPerks()
            {
                throw new NotSupportedException();
            }

            public string SsoLoginId()
            {
                throw new NotSupportedException();
            }

            public string AuthProviderName()
            {
                throw new NotSupportedException();
            }

            public string SsoSessionIndex()
            {
                throw new NotSupportedException();
            }

            public string LanguagePack()
            {
                return _languageId;
            }

            public bool IsDefaultLanguagePack()
            {
                // Reports the default pack, matching the single language that this context
                // returns.
                return true;
            }

            public TimeZoneInfo Timezone()
            {
                throw new NotSupportedException();
            }

            public string TimezoneName()
            {
                throw new NotSupportedException();
            }

            string ISessionContext.Host()
            {
                throw new NotSupportedException();
            }

            Microsoft.AspNetCore.Http.HttpContext ISessionContext.GetHttpContext()
            {
                throw new NotSupportedException();
            }

            public IConnection Connection { get; }
        }
        #endregion

        /// <summary>
        /// Like SetThreadLevelCommandTimeout, values below the config default clear the override.
        /// The value flows to code awaited from this point. When set inside an async method, it
        /// does not carry back to that method's caller.
        /// </summary>
        public static void SetThreadLevelCommandTimeoutAsync(int seconds)
        {
            ThreadLevelCommandTimeoutAsync.Value = 
                seconds < GetQueryTimeout() ? null : (object)seconds;
        }

        /// <summary>
        /// Used only when CheckCreateCommandAndParameters is called with isAsync set. It returns
        /// the override if set, otherwise the configured default.
        /// </summary>
        private static int GetThreadLevelCommandTimeoutAsync()
        {
            return ThreadLevelCommandTimeoutAsync.Value == null 
                ? GetQueryTimeout() : (int)ThreadLevelCommandTimeoutAsync.Value;
        }
    }
}
