namespace DataLayer
{
    /// <summary>
    /// Provides access to various system identity store tables that are known
    /// to hold actual users. A helper class for menu uses.
    /// </summary>
    public interface IIdentityStore
    {
        string ContactStoreTableName { get; }
        string ContactStoreTableRef { get; }
        string CurrentUserTableName { get; }
        string CurrentUserTableRef { get; }
        bool Exists { get; }
        IdentityStoreInfo IdentitystoreInfo { get; }
        string IdentityStoreTableName { get; }
        string IdentityStoreTableRef { get; }
        IdentityStoreEnum IsExist { get; }
    }
}
