/*
 * Adds paging counters to a query result: start row, rows returned, rows requested and totals.
 */
namespace DataLayer
{
    public interface IPagingQueryResponse : IQueryResult
    {
        long StartRow { get; }
        long NumberRows { get; }
        long TotalRows { get; }
        long TotalRowsForDisplay { get; }
        long RequestedRows { get; }
    }
}
