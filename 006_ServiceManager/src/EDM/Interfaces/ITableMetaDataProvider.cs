/*
 * Contract for looking up a business object's read-only table metadata in a session;
 * TableMetaDataHelper implements it.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace ServiceManager.EDM.Interfaces
{
    public interface ITableMetaDataProvider
    {
        ITableMetaData GetTableMetaData(string businessObjectName, ISessionContext sessionContext);
    }
}
