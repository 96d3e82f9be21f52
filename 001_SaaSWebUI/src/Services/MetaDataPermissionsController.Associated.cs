/*
 * Returns the Ids of every read-only metadata item of type T whose field named by
 * tableRefFieldName, read under the "t." alias, equals tableRef.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Services
{
    internal static partial class MetaDataPermissionsController
    {
        private static IEnumerable<string> GetAssociatedIds<T>(string tableRef, ISessionContext context, string tableRefFieldName)
            where T : class, IReadOnlyMetaData
        {
            // ToList runs the lookup here, once, instead of on each enumeration.
            return Meta.Readonly.GetAll<T>(context, r => r.tf["t." + tableRefFieldName] == (DataValue)tableRef)
                .Select(meta => meta.Id)
                .ToList();
        }
    }
}
