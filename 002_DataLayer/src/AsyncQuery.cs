/*
 * Runs a query asynchronously and exposes its rows as a stream over one shared Record bound to the
 * open DbDataReader. Enumeration is lazy: the first MoveNextAsync executes the command and builds
 * the Record from the reader's columns, and each later call advances the same reader, so Current
 * is the same object with new row values. On connections tracked in memory, rows may first be
 * served from a cached reader built by DmlController before the database is queried. Execution
 * time is compared with a configured threshold and slow commands are logged with their SQL. Close,
 * Cancel and Dispose clear both reader and Record, and MoveNextAsync treats a null Record as not
 * yet executed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DataLayer.EncryptedConfiguration;
using static DataLayer.ExpressionConversion;
using JsonReadWrite;
using MetaDataDefinition.Errors;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Standardized;
using ServiceManager.Encryption;
using ServiceManager.Logging;
using ServiceManager.MetaDataDefinitionPackages;
using ServiceManager.Service.Common;
using ServiceManager.Shared;

namespace DataLayer {

    public class AsyncQuery : QuerySyntax, IAsyncQueryResult, IAsyncEnumerable<Record> {

        /// <summary>
        /// Zero means not yet read from configuration; ExecuteReaderAsync loads
        /// DatalayerQueryWarnTime on first use and stores int.MaxValue when the setting is missing
        /// or not an integer, which turns slow-query warnings off.
        /// </summary>
        private static int QueryLogWarnThresholdMS = 0;
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Built once per execution by CheckCreateRecord over the current DataReader and cleared by
        /// DisposeReader; all rows are read through this one instance.
        /// </summary>
        protected Record _record;
        protected ObjectTableMap _objectTableMap;

        /// <summary>
        /// Null until first read, when IsBradalinAdminRecordFilterContext stores false.
        /// </summary>
        private bool? _isBradalinAdminRecordFilterContext;
        private string _bradalinAdminFieldName;
        private string _bradalinAdminFieldValue;
        /// <summary>
        /// Cached so both GetAsyncEnumerator overloads return the same Enumerator; peek state and
        /// reader position are therefore shared by First, FirstOrDefault, GetResults and any
        /// foreach.
        /// </summary>
        private IAsyncEnumerator<Record> _enumerator;
        /// <summary>
        /// When true, ExecuteReaderAsync skips the cache lookup even on in-memory tracked
        /// connections and reads straight from the database.
        /// </summary>
        internal bool IsDmlCacheExecution;

        /// <summary>
        /// When set, CheckCreateRecord attaches it to every value slot of the Record, matched by
        /// field index.
        /// </summary>
        protected IObjectDataValueDecryptor _objectDataValueDecryptor;
        
        internal DbDataReader DataReader { get; private set; }

        public AsyncQuery(ObjectTableMap objectTableMap = null) {
            this._objectTableMap = objectTableMap;
        }

        public AsyncQuery(AsyncQuery q, ObjectTableMap objectTableMap = null) : base(q) {
            this._objectTableMap = objectTableMap;
        }

        internal ObjectTableMap ObjectTableMap => _objectTableMap;
        
        internal bool IsBradalinAdminRecordFilterContext => _isBradalinAdminRecordFilterContext 
                                                       ?? (_isBradalinAdminRecordFilterContext = false).Value;
        /// <summary>
        /// Compares the current row's admin field as a string, so it must only be read while a row
        /// is positioned.
        /// </summary>
        internal bool IsBradalinAdminRecord => IsBradalinAdminRecordFilterContext && _record.tf[BradalinAdminFieldName].FetchString() == BradalinAdminFieldValue;
        /// <summary>
        /// Example: a first table with key Users on a non-contact map gives Users.LoginID; a
        /// contact map uses PrimaryEmail instead.
        /// </summary>
        private string BradalinAdminFieldName =>
                _bradalinAdminFieldName ?? (_bradalinAdminFieldName = $"{_objectTableMap.FirstTable.TableKey}{(_objectTableMap.IsContactQuery ? ".PrimaryEmail" : ".LoginID")}");

        private string BradalinAdminFieldValue => _bradalinAdminFieldValue ?? (_bradalinAdminFieldValue =
            _objectTableMap.IsContactQuery ? "bradalin.admin@vendor.example" : "bradalin.admin");

        /// <summary>
        /// Reads the _searchcount column of the current row; non-paginated queries throw before the
        /// reader is touched.
        /// </summary>
        internal int GetRowCount
        {
            get
            {
                if (!Pagination.HasValue){
                    throw  new Exception(S._S("GetRowCount is only available on paging queries.") /* Query is not made with .Paginated method */);
                }
                return (int)DataReader["_searchcount"];
            }
        }

        /// <summary>
        /// The last column must be named _resultcount, compared case-insensitively, which marks an
        /// aggregated paging query.
        /// </summary>
        protected int GetAggregationCount 
        {
            get
            {
                if (!Pagination.HasValue){
                    throw new Exception(S._S("ResultCount is only available on paging queries.") /* Query is not made with .Paginated method */);
                }
                if (!string.Equals(DataReader.GetName(DataReader.FieldCount - 1), "_resultcount", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(S._S("ResultCount is only applicable to aggregated paging queries.") /* The query was not aggregated */);
                }
                return (int)DataReader["_resultcount"];
            }
        }

        /// <summary>
        /// Copies each row into a new dictionary because the shared Record is overwritten on the
        /// next read; a repeated field name would make Dictionary.Add throw.
        /// </summary>
        public async IAsyncEnumerable<Dictionary<string, object>> GetResults() {
            await foreach (var record in this) {
                var keyValues = new Dictionary<string, object>();
                var fieldCount = record.GetFieldCount();
                for (int i=0; i < fieldCount; i++) {
                    var key = record.GetQueryFieldName(i);
                    keyValues.Add(key, record.tf[key].GetValue());
                }
                yield return keyValues;
            }
        }

        public IAsyncEnumerator<Record> GetAsyncEnumerator(CancellationToken cancellationToken = new CancellationToken()) {
            if (_enumerator == null) {
                _enumerator = new Enumerator(this);
            }

            return _enumerator;
        }
        
        /// <summary>
        /// Acts as its own enumerable, so enumerating it again continues from the current reader
        /// position instead of restarting.
        /// </summary>
        internal class Enumerator: IAsyncEnumerator<Record>, IAsyncEnumerable<Record> {
            protected AsyncQuery _query;
            private bool _isPeeked;
            private bool _readResult;

            [DebuggerStepThrough]
            internal Enumerator(AsyncQuery query) {
                _query = query;
            }

            public Record Current {
                [DebuggerStepThrough]
                get => _query._record;
            }

            /// <summary>
            /// Reads ahead once and remembers the result so the next MoveNextAsync returns it
            /// without reading again. Example: Peek returns true on row 1, repeated Peeks return
            /// true without reading, then MoveNextAsync returns true and Current is still row 1.
            /// </summary>
            public async Task<bool> Peek() {
                if (_isPeeked) {
                    return _readResult;
                }

                var readResult = await MoveNextAsync();

                _readResult = readResult;
                _isPeeked = true;
                return _readResult;
            }

            public async ValueTask<bool> MoveNextAsync() {
                if (_isPeeked) {
                    _isPeeked = false;
                    return _readResult;
                }
                
                // A null Record means the query has not executed yet or DisposeReader reset it, so
                // this move executes the command and builds the Record over the new reader.
                if (_query._record == null)
                {
                    await _query.ExecuteReaderAsync();
                    _query.CheckCreateRecord();
                }

                _readResult = await _query.DataReader.ReadAsync();

                // FRSPC-17822 prevent reading BRADALINAdmin row
                if (_readResult && _query.IsBradalinAdminRecordFilterContext && _query.IsBradalinAdminRecord)
                {
                    _readResult = await _query.DataReader.ReadAsync();
                }
                return _readResult;
            }

            public IAsyncEnumerator<Record> GetAsyncEnumerator(CancellationToken cancellationToken = new CancellationToken()) {
                return this;
            }

            /// <summary>
            /// Disposing the enumerator disposes the whole query, so leaving an await foreach
            /// closes the reader.
            /// </summary>
            public ValueTask DisposeAsync() {
                _query.Dispose();
                
                return new ValueTask();
            }
        }

        /// <summary>
        /// Clears any earlier reader and Record, prepares the command and parameters, and enlists
        /// the connection's transaction before choosing where rows come from.
        /// </summary>
        internal async Task ExecuteReaderAsync()
        {
            LogTimerHelper lth = new LogTimerHelper("Query.ExecuteReader");
            DisposeReader();
            CheckCreateCommandAndParameters(true);
            ApplyParameters(this.Connection.UseServerTimeZone);
            DbCommand.Transaction = this.Connection.Transaction;

            // rows stays 0 unless a cached reader with rows was found, and 0 falls through to a
            // real database read.
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, this.InMemoryValidator))
            {
                var rows = 0;

                if (!IsDmlCacheExecution)
                {
                    var validatorWhereExpressions = new List<ValidatorWhereExpression>();
                    var trackerWhereExpression = new List<Expression<Func<Record, bool>>>();
                    
                    if (this.TrackerWhereExpression != null)
                    {
                        trackerWhereExpression = this.TrackerWhereExpression;
                        foreach (var t in this.TrackerWhereExpression)

                        {
                            validatorWhereExpressions.AddRange(ValidatorExpression.ExpressionFilterListValues(t));
                        }
                    }

                    IList<string> whereQueryAlias = DmlController.GetWhereExpressionsAliasList(validatorWhereExpressions);

                    IEnumerable<string> queryAliases;

                    // With no aliases in the filters only the first table is searched, and the
                    // full tracker expressions go to the cache lookup; otherwise matching tables
                    // are searched with a null expression list.
                    if (!whereQueryAlias.Any())
                    {
                        IEnumerable<string> defaultKey = new List<string> {this.Tables.First().TableName};
                        queryAliases = defaultKey;
                    }
                    else
                    {
                        // A table matches when its alias, or its name if it has no alias, appears
                        // in the filter aliases.
                        queryAliases = this.Tables.Where(w => whereQueryAlias.Contains(w.Alias ?? w.TableName)).Select(s => s.TableName);
                    }

                    var ddl = DdlController.GetDdl(Connection);
                    var renameExprDic = ValidatorExpression.RenameKey(validatorWhereExpressions);

                    // Stops at the first table whose cached reader has rows; an empty cached
                    // reader is closed and the next table is tried.
                    foreach (var tableName in queryAliases)
                    {
                        // A table flagged here ends the whole search, not just that table.
                        if (DmlController.SkipDmlException(tableName))
                        {
                            break;
                        }

                        var tempExpression =
                            whereQueryAlias.Any() ? null : trackerWhereExpression;

                        if (DmlController.CacheRowIfExist(ddl, tableName, renameExprDic, tempExpression,
                                Connection) != DmlController.RowExistEnum.NotExist)
                        {
                            // Cached columns are requested by the ResultName of each entry in
                            // Fields, in that order.
                            DataReader =
                                DmlController.CachedDataReader(ddl, tableName, Fields.Select(s => s.ResultName).ToArray(), renameExprDic,
                                    Connection, out rows);
                            if (rows > 0)
                                break;
                            DataReader?.Close();
                        }
                    }
                }

                if (rows == 0)
                {
                    DataReader = await ExecuteReaderInternalAsync();
                }
            }
            else
            {
                DataReader = await ExecuteReaderInternalAsync();
            }

            lth.EndTiming();

            // BEGIN: SMSER-10 Check for slow running queries
            if (QueryLogWarnThresholdMS == 0 && !int.TryParse(ConfigurationManager.AppSettings["DatalayerQueryWarnTime"], out QueryLogWarnThresholdMS))
            {
                QueryLogWarnThresholdMS = int.MaxValue;
            }
            // The warning carries the primary table, elapsed milliseconds and the command text
            // with its parameters.
            if (lth.TotalMS > QueryLogWarnThresholdMS)
            {
                _logger.LogWarn("DAT-LYR-001300", SubSystemID.DataLayer,
                    LoggingContext.FromParameters(this.Connection.ApplicationID, this.Connection.LoginID, this.Connection.CurrentRole, null),
                    string.Format("--Table={0},Time={1}:{2}{3}.", this.PrimaryTableName, lth.TotalMS, System.Environment.NewLine, DbCommandFormatter.CommandAndParameters(DbCommand)), null);
            }
            // END SMSER-10 
        }

        /// <summary>
        /// Executes only when no reader exists, so metadata getters called before or between reads
        /// do not reissue the command.
        /// </summary>
        private async Task EnsureReaderIsExecuted() {
            if (DataReader != null) {
                return;
            }

            await ExecuteReaderAsync();
        }

        /// <summary>
        /// Reader column names are used only when GetQueryFields returns none; otherwise the
        /// declared query fields define the Record layout.
        /// </summary>
        private void CheckCreateRecord()
        {
            if (_record != null)
            {
                return;
            }
            var rd = DataReader;
            if (rd == null)
            {
                throw new Exception(S._S("IQueryResult: query was not executed"));
            }
            var qf = new List<Field>(rd.FieldCount);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                qf.Add((Field)rd.GetName(i));
            }
            var qfs = GetQueryFields();
            var queryFields = qfs.Count > 0 ? qfs : qf;
            _record = new Record(this.Connection, queryFields, rd, _objectTableMap, _substituteFields, this.Connection.UseServerTimeZone);

            // Decryptors are paired by index, so queryFields and the Record's value slots must
            // have the same order and count.
            if (_objectDataValueDecryptor != null) {
                for (var index = 0; index < queryFields.Count; index++) {
                    _objectDataValueDecryptor.AttachDecryptor(queryFields[index], _record.m_valuesByIndex[index]);
                }
            }
        }
        /// <summary>
        /// Builds a separate Record over a caller-supplied reader, with no substitutions and no
        /// decryptors, leaving the shared Record untouched.
        /// </summary>
        public Record GetRecordSample(IDataReader reader)
        {
            return new Record(this.Connection, GetQueryFields(), reader, _objectTableMap, null, this.Connection.UseServerTimeZone);
        }

        /// <summary>
        /// Like the other metadata getters below, executes the query if needed and builds the
        /// Record but never advances the reader.
        /// </summary>
        public async Task<int> GetFieldCount()
        {
            await EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldCount();
        }

        public async Task<IFieldMetaData> GetFieldDef(int i)
        {
            await EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldDef(i);
        }

        public async Task<Type> GetFieldType(int i)
        {
            await EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldType(i);
        }

        public async Task<string> GetQueryFieldName(int i)
        {
            await EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetQueryFieldName(i);
        }
        public async Task<bool> IsValueSubstituted(QueryField queryField)
        {
            await EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.of.IsValueSubstituted(queryField);
        }
        
        /// <summary>
        /// Parameterless overload sharing the cached Enumerator with the interface method.
        /// </summary>
        public IAsyncEnumerator<Record> GetAsyncEnumerator() {
            // QueryResult is executed at construction, and we need it alive in case we are computing IsLastPage,
            // so will have return the result queryResult as the enumerator during enumeration
            if (_enumerator == null) {
                _enumerator = new Enumerator(this);
            }

            return _enumerator;
        }
        
        /// <summary>
        /// Advances the shared enumerator one step, so after enumeration has started this yields
        /// the next row rather than the first; a pending Peek result is consumed instead of
        /// reading.
        /// </summary>
        public async Task<T> First<T>(Func<Record,T> fn) {
            var enumerator = GetAsyncEnumerator();
            var hasResults = Convert.ToBoolean(await enumerator.MoveNextAsync());
            if (!hasResults) {
                throw new InvalidOperationException(S._S("Empty result set."));
            }
     
            return fn.Invoke(enumerator.Current);
        }
        
        /// <summary>
        /// Same stepping as First, but an empty result gives default(T) instead of an exception.
        /// </summary>
        public async Task<T> FirstOrDefault<T>(Func<Record,T> fn) {
            var enumerator = GetAsyncEnumerator();
            var hasResults = Convert.ToBoolean(await enumerator.MoveNextAsync());
            if (!hasResults) {
                return default (T);
            }
     
            return fn.Invoke(enumerator.Current);
        }

        /// <summary>
        /// Clears the Record first so the next MoveNextAsync re-executes; an open reader has its
        /// command cancelled before it is closed.
        /// </summary>
        private void DisposeReader()
        {
            _record = null;
            if (DataReader != null)
            {
                if (!DataReader.IsClosed)
                {
                    base.Cancel();
                }
                DataReader.Close();
            }
            DataReader = null;
        }

        /// <summary>
        /// The finally runs base disposal even when closing the reader throws.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                DisposeReader();
            }
            finally 
            {
                base.Dispose();
            }
        }

        /// <summary>
        /// The base is closed before the reader and Record are cleared.
        /// </summary>
        public override void Close()
        {
            base.Close();
            DisposeReader();
        }

        /// <summary>
        /// Cancels through the base before clearing the reader, so DisposeReader finds the reader
        /// state left by that cancel.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            DisposeReader();
        }
    }
}
