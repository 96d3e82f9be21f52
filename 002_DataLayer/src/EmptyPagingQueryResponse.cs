/*
 * Paging response for a query that yields no rows: it echoes the requested start row and row
 * count, and reports zero for every row total.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class EmptyPagingQueryResponse : EmptyQueryResult, IPagingQueryResponse
    {
        public EmptyPagingQueryResponse(int startRow, int requestedRows)
        {
            StartRow = startRow;
            RequestedRows = requestedRows;
        }

        public long StartRow { get; private set; }

        public long NumberRows => 0;

        public long TotalRows => 0;

        public long TotalRowsForDisplay => 0;

        public long RequestedRows { get; private set; }
    }
}
