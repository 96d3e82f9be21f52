/*
 * Resolves a business object name to read-only table metadata by trying up to three spellings
 * through DataLayer.Meta.Readonly and returning the first non-null result; a null or empty name
 * gives null.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.EDM.Interfaces;

namespace ServiceManager.EDM.Helper
{
    public class TableMetaDataHelper : ITableMetaDataProvider
    {
        public ITableMetaData GetTableMetaData(string businessObjectName, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(businessObjectName))
            {
                return null;
            }

            // Orders is tried first as Order; a name containing '#' is never trimmed.
            string tableRef = businessObjectName.EndsWith("s") && !businessObjectName.Contains("#")
                ? businessObjectName.Substring(0, businessObjectName.Length - 1)
                : businessObjectName;
            // The third try runs only when the name has no '#': a__b becomes a#b, and Orders
            // becomes Orders#.
            return global::DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext)
                ?? global::DataLayer.Meta.Readonly.Get<ITableMetaData>(businessObjectName, sessionContext)
                ?? (businessObjectName.Contains("#") ? null : global::DataLayer.Meta.Readonly.Get<ITableMetaData>(businessObjectName.Replace("__", "#") + (businessObjectName.Contains("__") ? "" : "#"), sessionContext));
        }
    }
}
