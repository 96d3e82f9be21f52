/*
 * Contract for a row addressed by table name and RecId: field values are set first, then written
 * by TrySaveAsync.
 */
using System.Threading.Tasks;

namespace ServiceManager.MetaDataDefinition.Revisions.R1.ReadWrite
{
    public interface ISystemBusinessEntity
    {
        string TableName { get; }

        string RecId { get; }

        void SetFieldValueByFieldName(string fieldName, object value);

        Task<bool> TrySaveAsync(bool throwOnError);
    }
}
