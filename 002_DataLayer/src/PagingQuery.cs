/*
 * Wraps a query so it returns one page of rows plus the counts needed for paging. BuildSQL adds
 * SQL that counts every matching row into a _searchCount column and, for grouped queries, counts
 * the grouped rows into _resultCount. These counts are cross-joined onto each row before
 * OFFSET/FETCH takes the page. The count properties peek at the first row to read those columns,
 * and they cache what they read. Disposing the query also closes its connection.
 */
using System;
using System.Linq;
using MetaDataDefinition;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public class PagingQuery : Query, IPagingQueryResponse
    {
        private int? _searchCount;
        private int? _resultCount;
        private readonly int _startRow;
        private readonly int _pageSize;

        /// <summary>
        /// This overload takes a zero-based start and adds 1. Example: startRow 0 becomes
        /// PaginationRowBegin 1.
        /// </summary>
        public PagingQuery(Query query, int startRow, int pageSize) : this(query, new PaginationStruct(){PaginationRowBegin = startRow + 1, PaginationNumberOfRows = pageSize})
        {
        }

        public PagingQuery(Query query, PaginationStruct pagination) : base(query, query.ObjectTableMap)
        {
            _startRow = Math.Max(1, pagination.PaginationRowBegin);
            _pageSize = Math.Max(1, pagination.PaginationNumberOfRows);
            Pagination = pagination;
            // Carries over the source query's custom parameters, which the base copy constructor
            // does not set here.
            SetCustomParameters(query.CustomParameters);
        }

        public long StartRow => _startRow;

        public long NumberRows => ResultCount;

        public long TotalRows => SearchCount;

        public long TotalRowsForDisplay => PagingCount;

        public long RequestedRows => _pageSize;

        public int ResultCount
        {
            get
            {
                if (!_resultCount.HasValue)
                {
                    if (IsAggregationQuery)
                    {
                        // Peek reads the first row so the count columns can be read. Because it is
                        // a peek, the next MoveNext returns that same row instead of skipping it.
                        if (((Query.Enumerator)GetEnumerator()).Peek())
                        {
                            // For grouped queries the page size is capped by the number of groups
                            // and not by the search count. Example: 3 groups with a page size of
                            // 10 gives 3.
                            _resultCount = Math.Min(_pageSize, GetAggregationCount);
                        }
                        else
                        {
                            _resultCount = 0;
                        }
                    }
                    else
                    {
                        // Example: 25 matches, start 21, size 10 gives min(10, 5) = 5. A start
                        // past the end goes negative and becomes 0.
                        _resultCount = Math.Max(0, Math.Min(_pageSize, SearchCount - _startRow + 1));
                    }
                }
                return _resultCount.Value;
            }
        }

        public int PagingCount
        {
            get
            {
                if (ResultCount == 0)
                    return 0;

                return IsAggregationQuery ? GetAggregationCount : SearchCount;
            }
        }

        public int SearchCount
        {
            get
            {
                if (!_searchCount.HasValue)
                {
                    if (((Query.Enumerator)GetEnumerator()).Peek())
                    {
                        _searchCount = GetRowCount;
                    }
                    else
                    {
                        // When the page has no row, there is no row to carry _searchCount, so the
                        // total is taken as 0.
                        _searchCount = 0;
                    }
                }
                return _searchCount.Value;
            }
        }

        public bool IsAggregationQuery => GroupBys.Any();

        private ObjectTable FirstTable => _objectTableMap.FirstTable;

        public void SetGridTable(string gridTableName)
        {
            // The grid table is matched on TableRef ignoring case. Any unioned queries get the
            // same primary table so their columns line up.
            var table = ObjectTableMap.Tables.FirstOrDefault(t => string.Equals(t.Table.TableRef, gridTableName, StringComparison.OrdinalIgnoreCase));
            SetPrimaryTable(table.TableKey);
            m_unionWith.ForEach(q => q.SetPrimaryTable(table.TableKey));
            // PrimaryAlias is the first other table key that maps to the same TableRef, compared
            // exactly here, or null when there is none.
            PrimaryAlias = ObjectTableMap.Tables.Where(t => t.TableKey != PrimaryTableName && t.Table.TableRef == gridTableName).Select(t=>t.TableKey).FirstOrDefault();
        }

        public override void BuildSQL(SQLBuilder builder)
        {
            ValidateSQL();
            CollectAliases(builder);
            var countName = BuildPagingRecords(builder);
            var groupByName = countName;
            var groupByPagingName = BuildPagingGroupBy(builder, groupByName);
            if (groupByPagingName != null)
                groupByName = groupByPagingName;

            // For outer-join queries only rows flagged _unique_is_1 = 1 are counted and returned,
            // so the same filter goes on both the count and the final select.
            var whereIsOuter = IsOuterJoinQuery ? " WHERE _unique_is_1 = 1" : "";

            builder.AddString($", _count1 AS (SELECT COUNT(*) as _searchCount FROM {countName}{whereIsOuter})");
            if (IsAggregationQuery)
            {
                // _count2 is joined last, so _resultCount ends up as the final column, which is
                // what GetAggregationCount checks for.
                builder.AddString($", _count2 AS (SELECT COUNT(*) as _resultCount FROM {groupByName})");
                builder.AddString($"SELECT * from {groupByName}, _count1, _count2");
            }
            else
            {
                builder.AddString($"SELECT * from {groupByName}, _count1{whereIsOuter}");
            }

            BuildPagingOrderBy(builder);

            var offset = new SQLText();
            offset.AddText(" OFFSET");
            // StartRow is one-based and OFFSET is zero-based. Example: start 21 and size 10 skip
            // 20 rows and fetch 10.
            offset.AddParameter(_startRow - 1);
            offset.AddText("ROWS FETCH NEXT ");
            offset.AddParameter(_pageSize);
            offset.AddText("ROWS ONLY");
            builder.AddText(offset);
        }

        public override void Dispose()
        {
            base.Dispose();

            if (Connection != null)
            {
                this.Connection.Close();
            }
        }
    }

}
