/*
 * Serves one page of query results from a DataTable that holds every matched row, so all row
 * slicing happens in memory. The table comes from the supplied delegate the first time any member
 * needs it, and LoadTable then builds the column-name field list and the per-column metadata. The
 * row counts are worked out once and cached: the total comes from the table's row count, and the
 * page size is derived from that total. The nested Enumerator walks only the rows of the requested
 * page and wraps each DataRow in a new Record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public sealed class DataTablePagingQuery : IPagingQueryResponse
    {
        private int? _searchCount;
        private int? _resultCount;
        private readonly int _startRow;
        private readonly int _pageSize;

        private DataTable _table;
        private IFieldMetaData[] _fieldMetaData;
        private readonly ObjectQuery _objectQuery;
        private List<Field> _fields;
        private Dictionary<Field, Field> _substituteFields;
        private readonly bool _useServerTimeZone;
        /// <summary>
        /// Called once, inside LoadTable under the lock. Its DataTable must carry the whole result
        /// and not one page, because the total count and the row offsets are both taken from it.
        /// </summary>
        private readonly Func<DataTable> GetTable;

        public DataTablePagingQuery(
            ObjectQuery _objectQuery,
            Func<DataTable> getTable,
            int startRow,
            int pageSize,
            bool useServerTimeZone = false)
        {
            // StartRow is one-based: 0 or a negative start becomes row 1. The page size is kept at
            // 1 or more, so ResultCount never divides the table into empty pages by accident.
            _startRow = Math.Max(1, startRow);
            _pageSize = Math.Max(1, pageSize);
            this._objectQuery = _objectQuery;
            _fieldMetaData = null;
            _fields = null;
            _substituteFields = null;
            GetTable = getTable;
            _useServerTimeZone = useServerTimeZone;
        }

        public long StartRow => _startRow;

        public long NumberRows => ResultCount;

        public long TotalRows => SearchCount;

        public long TotalRowsForDisplay => PagingCount;

        public long RequestedRows => _pageSize;

        public int GetFieldCount()
        {
            LoadTable();
            return _table.Columns.Count;
        }

        public IFieldMetaData GetFieldDef(int i)
        {
            LoadTable();
            return _fieldMetaData[i];
        }

        public Type GetFieldType(int i)
        {
            LoadTable();
            return _table.Columns[i].DataType;
        }

        public string GetQueryFieldName(int i)
        {
            LoadTable();
            return _table.Columns[i].ColumnName;
        }

        public bool IsValueSubstituted(QueryField queryField)
        {
            LoadTable();
            return queryField != null && _substituteFields != null && _substituteFields.TryGetValue(queryField.GetQueryName(), out var field) && field != null;
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        public int ResultCount
        {
            get
            {
                if (!_resultCount.HasValue)
                {
                    // Rows left from the start row, capped at the page size and floored at 0.
                    // Example: 25 rows, start 21, size 10 gives min(10, 5) = 5. A start of 30
                    // gives -4, which becomes 0.
                    _resultCount = Math.Max(0, Math.Min(_pageSize, SearchCount - _startRow + 1));
                }
                return _resultCount.Value;
            }
        }

        public int PagingCount
        {
            get
            {
                // A page past the end reports a display total of 0 even when the table has rows.
                if (ResultCount == 0)
                    return 0;

                return SearchCount;
            }
        }

        public int SearchCount
        {
            get
            {
                if (!_searchCount.HasValue)
                {
                    LoadTable();
                    // The full row count of the table, not of the page, because the table holds
                    // every matched row.
                    _searchCount = _table.Rows.Count;

                }
                return _searchCount.Value;
            }
        }

        private ObjectTable FirstTable => _objectQuery.FirstTable;

        private void LoadTable()
        {
            // The lock makes concurrent first callers run the delegate only once, and the null
            // check lets later calls return at once.
            lock (this)
            {
                if (_table != null)
                    return;

                if (_table == null)
                {
                    _table = GetTable();

                    _fields = new List<Field>(_table.Columns.Count);
                    for (var c = 0; c < _table.Columns.Count; c++)
                    {
                        _fields.Add(_table.Columns[c].ColumnName);
                    }

                    _fieldMetaData = new IFieldMetaData[_fields.Count];
                    for (var c = 0; c < _table.Columns.Count; c++)
                    {
                        // Each column's metadata is looked up by its column name in the fields of
                        // the query's first table.
                        _fieldMetaData[c] = _objectQuery.FirstTable.Table.Fields[_table.Columns[c].ColumnName];
                    }
                }
            }
        }

        #region Nested type: Enumerator

        /// <summary>
        /// Unlike Query's enumerator, each instance keeps its own position, so several enumerations
        /// can run at once over the same loaded table.
        /// </summary>
        internal class Enumerator : IEnumerator<Record>
        {
            protected DataTablePagingQuery _query;
            private Record _current;
            private int _row;

            internal Enumerator(DataTablePagingQuery query)
            {
                _query = query;
                _current = null;
                _row = -1;
            }

            void IEnumerator.Reset()
            {
                _current = null;
                _row = -1;
            }

            public Record Current => _current;

            object IEnumerator.Current => _current;

            public bool MoveNext()
            {
                _query.LoadTable();

                // _row starts at -1. Each call moves it forward and stops when it reaches
                // ResultCount. With ResultCount 0, the first call moves _row to 0 and returns
                // false. After the end, the first test keeps _row from growing.
                if (_row >= _query.ResultCount || ++_row == _query.ResultCount)
                {
                    return false;
                }

                _current = new Record(
                    _query._objectQuery.Connection, 
                    _query._fields, 
                    new TableDataRecord(_query._table.Rows[_query._startRow - 1 + _row]),
                    _query._objectQuery, 
                    _query._substituteFields, 
                    _query._useServerTimeZone);


                return true;
            }

            public void Dispose()
            {
            }
        }

        #endregion



    }
}
