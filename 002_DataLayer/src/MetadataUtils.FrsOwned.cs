/*
 * Lists the names of fields that the stored definition of a table marks IsFrsOwned but the given
 * client table no longer contains, found by comparing the two field dictionaries by key. When no
 * stored definition exists, the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static partial class MetadataUtils
    {
        public static List<string> GetDeletedFrsOwnedFields(ITableMetaData cliTable, ISessionContext sessionContext, IConnection connection)
        {
            var stored = Meta.Readonly.Get<ITableMetaData>(cliTable.TableRef, sessionContext, connection);
            if (stored == null)
            {
                return new List<string>();
            }
            return stored.Fields
                .Where(f => f.Value.IsFrsOwned && !cliTable.Fields.ContainsKey(f.Key))
                .Select(f => f.Key)
                .ToList();
        }
    }
}
