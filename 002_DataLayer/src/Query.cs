/*
 * Runs a built query and exposes its rows through one Record that is bound to the live data reader
 * and reused for every row. The reader is created lazily: the first MoveNext, or any field lookup,
 * runs ExecuteReader and then CheckCreateRecord. On connections that keep an in-memory tracker,
 * ExecuteReader first tries a cached reader built from the query's where expressions and falls
 * back to the database only when that finds no rows. Slow runs are logged with their SQL. The
 * enumerator is created once per query and disposing it disposes the query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JetBrains.Annotations;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;
using DmlController = DataLayer.DmlController;
using ExpressionConversion = DataLayer.ExpressionConversion;
using DdlController = DataLayer.DdlController;
using IDdl = DataLayer.IDdl;
using ServiceManager.Logging;
using ServiceManager;
using System.Configuration;

namespace DataLayer
{
    public partial class Query : QuerySyntax, IQueryResult
    {
        protected Record _record;
        protected ObjectTableMap _objectTableMap;

        private bool? _isBradalinAdminRecordFilterContext;
        private string _bradalinAdminFieldName;
        private string _bradalinAdminFieldValue;
        private Query.Enumerator _enumerator;
        //For dml caching
        internal bool IsDmlCacheExecution;
        internal IDataReader DataReader { get; private set; }

        [CanBeNull] protected DataLayer.EncryptedConfiguration.IObjectDataValueDecryptor _objectDataValueDecryptor;

        public Query(ObjectTableMap objectTableMap = null)
        {
            _objectTableMap = objectTableMap;
        }

        public Query(Query q, ObjectTableMap objectTableMap = null)
            : base(q)
        {
            _objectTableMap = objectTableMap;
        }

        public Query(ISessionContext sessionContext, IConnection connection)
        {
            Connection = connection;
        }

        public bool In(DataValue v, IEnumerable<string> c)
        {
            // Exists only to be named inside query expressions. Calling it directly always throws.
            throw new Exception(S._S("Query.In is not intended to be called at run time"));
        }

        internal ObjectTableMap ObjectTableMap => _objectTableMap;

        internal bool IsBradalinAdminRecordFilterContext
        {
            get
            {
                // Worked out once and cached. Only a PagingQuery over a map that asks for the
                // admin filter, and that is neither grouped nor a rollup, skips the admin row.
                if (_isBradalinAdminRecordFilterContext == null)
                    _isBradalinAdminRecordFilterContext =
                        this is PagingQuery &&
                        _objectTableMap != null &&
                        _objectTableMap.IsFilterBradalinAdminContext &&
                        !_objectTableMap.IsGrouped &&
                        !_objectTableMap.IsRollupQuery;

                return _isBradalinAdminRecordFilterContext.Value;
            }
        }

        internal bool IsBradalinAdminRecord => IsBradalinAdminRecordFilterContext && _record.tf[BradalinAdminFieldName].FetchString() == BradalinAdminFieldValue;

        /// <summary>
        /// Contact queries match on the first table's PrimaryEmail and others on its LoginID. The
        /// value below is a fixed string for each case.
        /// </summary>
        private string BradalinAdminFieldName => _bradalinAdminFieldName ??
                                            (_bradalinAdminFieldName =
                                                _objectTableMap.FirstTable.TableKey +
                                                (_objectTableMap.IsContactQuery ? ".PrimaryEmail" : ".LoginID"));

        private string BradalinAdminFieldValue => _bradalinAdminFieldValue ??
                                             (_bradalinAdminFieldValue =
                                                 _objectTableMap.IsContactQuery
                                                     ? "svc.admin@vendor.example"
                                                     : "svc.admin");

        internal int GetRowCount
        {
            get
            {
                if (!Pagination.HasValue)
                    throw new Exception(S._S("GetRowCount is only available on paging queries."));

                // Reads the _searchCount column that PagingQuery's SQL puts on every row, so a row
                // must already have been read.
                return (int)DataReader["_searchcount"];
            }
        }

        static int QueryLogWarnThresholdMS = 0;
        static readonly LogAccess _logger = new LogAccess();

        protected int GetAggregationCount
        {
            get
            {
                if (!Pagination.HasValue)
                    throw new Exception(S._S("ResultCount is only available on paging queries."));

                // The count column is required to be the last one, which only holds for the
                // grouped SQL that PagingQuery builds.
                if (!string.Equals(DataReader.GetName(DataReader.FieldCount - 1), "_resultcount",
                    StringComparison.OrdinalIgnoreCase))
                    throw new Exception(S._S("ResultCount is only applicable to aggregated paging queries."));

                return (int)DataReader["_resultcount"];
            }
        }

        public IEnumerable<Dictionary<string, Object>> GetResults()
        {
            using (var enumerator = this.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Record rec = enumerator.Current;
                    Dictionary<string, Object> dict = new Dictionary<string, Object>();
                    // Values are copied out into a new dictionary per row, because the Record is
                    // reused and overwritten by the next row. A repeated field name makes
                    // Dictionary.Add throw.
                    for (int c = rec.GetFieldCount(), i = 0; i < c; i++)
                    {
                        var fieldName = rec.GetQueryFieldName(i);
                        dict.Add(fieldName, rec.tf[fieldName].GetValue());
                    }

                    yield return dict;
                }
            }
        }

        #region Nested type: Enumerator

        internal void ExecuteReader()
        {
            var timer = new LogTimerHelper("Query.ExecuteReader");
            // Closes any earlier reader and clears the Record first, so running again starts from
            // a fresh reader.
            DisposeReader();
            CheckCreateCommandAndParameters();
            ApplyParameters(Connection.UseServerTimeZone);
            DbCommand.Transaction = Connection.Transaction;

            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                int rows=0;
                if (!IsDmlCacheExecution)
                {
                    List<ExpressionConversion.ValidatorWhereExpression> diffList = new List<ExpressionConversion.ValidatorWhereExpression>();
                    List<System.Linq.Expressions.Expression<Func<Record, bool>>> cachedWhereExpressionList = new List<System.Linq.Expressions.Expression<Func<Record, bool>>>();
                    if (TrackerWhereExpression != null)
                    {   
                        cachedWhereExpressionList = TrackerWhereExpression;

                        foreach (var expression in TrackerWhereExpression)
                        {   
                            diffList.AddRange(ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(expression));
                        }
                    }
                    // The tables to search are the ones whose alias, or name when there is no
                    // alias, appears in the where expressions. When none appear, only the first
                    // table is used.
                    IList<string> whereQueryAlias = DmlController.GetWhereExpressionsAliasList(diffList);
                    IEnumerable<string> tables =
                        !whereQueryAlias.Any()
                            ? new List<string>() { Tables.First().TableName }
                            : Tables.Where(w => whereQueryAlias.Contains(w.Alias ?? w.TableName)).Select(s => s.TableName);

                    IDdl _ddl = DdlController.GetDdl(this.Connection);

                    var whereExpression = ExpressionConversion.ValidatorExpression.RenameKey(diffList);

                    foreach (string tableName in tables)
                    {
                        // Stops checking the remaining tables. With rows still 0, the query then
                        // runs against the database.
                        if (DmlController.SkipDmlException(tableName))
                        {
                            break;
                        }

                        // The raw expression list is passed only when no alias was found, and null
                        // is passed otherwise.
                        if (DmlController.CacheRowIfExist(_ddl, tableName, whereExpression, whereQueryAlias.Any() ? null: cachedWhereExpressionList, this.Connection) != 0)
                        {   
                            DataReader = DmlController.CachedDataReader(_ddl, tableName, Fields.Select(s => s.ResultName).ToArray(), whereExpression, this.Connection, out rows);
                            
                            if (rows > 0)
                            {   
                                break;
                            }
                            // A cached reader that returned no rows is closed before the next
                            // table is tried.
                            DataReader?.Close();
                        }
                    }
                }

                // Taken when caching is off for this run or when no cached table returned rows.
                if (rows == 0)
                {
                    DataReader = ExecuteReaderInternal();
                }
            }
            else
            {
                DataReader = ExecuteReaderInternal();
            }

            timer.EndTiming();

            // grab the log timing configuration if we haven't already
            if (QueryLogWarnThresholdMS == 0)
            {
               // A missing or unreadable setting becomes int.MaxValue, so no run logs a warning. A
               // configured 0 leaves the field at 0, so the setting is read again on each call.
               if (!int.TryParse( ConfigurationManager.AppSettings["DatalayerQueryWarnTime"],out QueryLogWarnThresholdMS))
                { QueryLogWarnThresholdMS = int.MaxValue; }                                                    
            }

            if (timer.TotalMS > QueryLogWarnThresholdMS)
            {
                _logger.LogWarn("DAT-LYR-001300", CommonSubsystem.DATALAYER,
                LoggingContext.FromParameters(Connection.ApplicationID, Connection.LoginID, Connection.CurrentRole, null),
                $"--Table={PrimaryTableName},Time={timer.TotalMS}:{Environment.NewLine}{DbCommandFormatter.CommandAndParameters(DbCommand)}.",
                null);
            }
        }

        private void EnsureReaderIsExecuted()
        {
            if (DataReader == null) ExecuteReader();
        }

        private void CheckCreateRecord()
        {
            if (_record != null)
                return;

            var reader = DataReader;
            // Field lookups and the enumerator both need an executed reader before this runs.
            if (reader == null) throw new Exception(S._S("IQueryResult: query was not executed"));
            var reader_fields = new List<Field>(reader.FieldCount);
            for (var c = 0; c < reader.FieldCount; c++)
            {
                reader_fields.Add(reader.GetName(c));
            }
            var query_fields = GetQueryFields();
            // The query's own field list is preferred, and the reader's column names are used only
            // when the query defines no fields.
            var fields = query_fields.Count > 0 ? query_fields : reader_fields;

            _record = new Record(Connection, fields, reader, _objectTableMap, _substituteFields, Connection.UseServerTimeZone);

            if (_objectDataValueDecryptor != null)
            {
                for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
                {
                    // Decryptors are attached by index, so the field list and the record's value
                    // slots must keep the same order.
                    _objectDataValueDecryptor.AttachDecryptor(fields[fieldIndex], _record.m_valuesByIndex[fieldIndex]);
                }
            }
        }

        public Record GetRecordSample(IDataReader reader)
        {
            // Builds a separate Record over the given reader, with no substitute fields. It leaves
            // the query's own cached Record untouched.
            return new Record(Connection, GetQueryFields(), reader, _objectTableMap, null, Connection.UseServerTimeZone);
        }

        public int GetFieldCount()
        {
            EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldCount();
        }

        public IFieldMetaData GetFieldDef(int i)
        {
            EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldDef(i);
        }

        public Type GetFieldType(int i)
        {
            EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetFieldType(i);
        }

        public string GetQueryFieldName(int i)
        {
            EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.GetQueryFieldName(i);
        }

        public bool IsValueSubstituted(QueryField queryField)
        {
            EnsureReaderIsExecuted();
            CheckCreateRecord();
            return _record.of.IsValueSubstituted(queryField);
        }

        public IEnumerator<Record> GetEnumerator()
        {
            // One enumerator is shared by every caller, so nested or repeated loops continue from
            // the same reader position instead of starting over.
            if (_enumerator == null) _enumerator = new Enumerator(this);
            return _enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            if (_enumerator == null) _enumerator = new Enumerator(this);
            return _enumerator;
        }

        public T First<T>(Func<Record, T> fn)
        {
            // Disposing the enumerator disposes the whole query, so the query's reader is closed
            // after First or FirstOrDefault returns.
            using (var en = GetEnumerator())
                if (!en.MoveNext())
                    throw new InvalidOperationException(S._S("Empty result set."));
                else
                    return fn.Invoke(en.Current);
        }

        public T FirstOrDefault<T>(Func<Record, T> fn)
        {
            using (var en = GetEnumerator())
                if (!en.MoveNext())
                    return default(T);
                else
                    return fn.Invoke(en.Current);
        }

        internal class Enumerator : IEnumerator<Record>
        {
            protected Query _query;
            private bool _isPeeked = false;
            private bool _readResult;

            internal Enumerator(Query query)
            {
                _query = query;
            }

            void IEnumerator.Reset()
            {
                _isPeeked = false;
                // Clearing the Record makes the next MoveNext run the query again from the start.
                _query._record = null;
            }

            public Record Current => _query._record;

            object IEnumerator.Current => _query._record;

            public bool Peek()
            {
                // A second Peek returns the stored result without reading another row.
                if (_isPeeked)
                    return _readResult;
                _readResult = MoveNext();
                _isPeeked = true;
                return _readResult;
            }

            public bool MoveNext()
            {
                // The row already read by Peek is handed out once, and the flag is cleared so the
                // next call reads on.
                if (_isPeeked)
                {
                    _isPeeked = false;
                    return _readResult;
                }
                if (_query._record == null)
                {
                    // Only the first call, or the first call after Reset, runs the query. Later
                    // calls just advance the reader.
                    _query.ExecuteReader();
                    _query.CheckCreateRecord();
                }

                _readResult = _query.DataReader.Read();
                if (_readResult && _query.IsBradalinAdminRecordFilterContext && _query.IsBradalinAdminRecord)
                {
                    // Skips the admin row by reading one more row, so only one admin row in a row
                    // is passed over.
                    _readResult = _query.DataReader.Read();
                }

                // RecordIndex counts only rows actually handed out, so a skipped admin row does
                // not add to it.
                if (_readResult)
                    _query._record.RecordIndex++;
                return _readResult;
            }

            public void Dispose()
            {
                // Disposes the owning query, which closes its reader.
                _query.Dispose();
            }
        }
        #endregion

        private void DisposeReader()
        {
            _record = null;

            if (DataReader != null)
            {
                // The command is cancelled while the reader is still open, and the reader is
                // closed only after that.
                if (!DataReader.IsClosed)
                {
                    base.Cancel();
                }
                DataReader.Close();
            }
            DataReader = null;
        }

        public override void Dispose()
        {
            try
            {
                // finally makes sure the base dispose runs even when closing the reader throws.
                DisposeReader();
            }
            finally
            {
                base.Dispose();
            }
        }

        public override void Close()
        {
            base.Close();
            DisposeReader();
        }

        public override void Cancel()
        {
            base.Cancel();
            DisposeReader();
        }
    }
}
