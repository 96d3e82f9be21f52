/*
 * Identifies a catalog object by two string ids: a record id and a Gsc id.
 */
namespace DataLayer.Catalog
{
    public interface ICatalogObjectId
    {
        string RecId { get; }

        string GscId { get; }
    }
}
