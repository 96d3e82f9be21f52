/*
 * Internal metadata filter driven by tenant module items. It checks an item by id and type, checks
 * a loaded instance, and filters that instance's properties using the session.
 */
namespace DataLayer.Modularization
{
    internal interface IMetaDataFilter
    {
        bool PreFilterInstance(string id, System.Type metaDataType, TenantModuleItemsDictionary moduleItems);
        bool FilterInstance(object metaData, TenantModuleItemsDictionary moduleItems);

        void FilterProperties(object metaData, TenantModuleItemsDictionary moduleItems, ISessionContext sessionContext);
    }
}
