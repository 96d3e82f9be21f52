/*
 * Describes a paged catalog search row by its row number and whether it is a Gsc record.
 */
namespace DataLayer.Catalog
{
    public interface ICatalogPagingSearchRecord
    {
        bool IsGscRecord { get; }

        int RowNumber { get; }
    }
}
