/*
 * Non-generic GetAllBrief for a metadata registry, fixed to table briefs; it passes the session
 * and the optional outer connection to the generic overload.
 */
using System.Collections.Generic;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static class MetaDataRegistryBriefExtensions
    {
        public static IEnumerable<ITableMetaDataBrief> GetAllBrief(this IMetaDataRegistry registry, ISessionContext session, IConnection outerConnection = null)
        {
            return registry.GetAllBrief<ITableMetaDataBrief>(session, outerConnection);
        }
    }
}
