/*
 * Counts registry entries of metadata type T whose TableRef column equals the given table. Returns
 * that count and whether any exist.
 */
using System.Linq;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BusObMetaDataReferenceHelper
    {
        private bool MetadataExists<T>(string tableRef, out int count) where T : class, IReadOnlyMetaData
        {
            count = _metaDataRegistry.GetAll<T>(_context, r => r.tf["TableRef"] == tableRef, _connection).Count();
            return count > 0;
        }
    }
}
