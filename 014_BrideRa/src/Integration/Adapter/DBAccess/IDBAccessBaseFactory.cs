namespace BrideRa.Integration.Adapter.DBAccess
{
    /// <summary>
    /// Creates the database access objects of the integration adapters.
    /// </summary>
    public interface IDBAccessBaseFactory
    {
    }
}
