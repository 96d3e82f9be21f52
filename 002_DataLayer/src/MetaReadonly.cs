/*
 * Static shortcuts that forward to Meta.Readonly: fetch one read-only metadata object by id, all
 * objects of a type, or all briefs of a type. Each takes the session and an optional outer
 * connection and passes them on unchanged, so a null connection leaves connection handling to
 * Meta.Readonly.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static class MetaReadonly
    {
        public static T Get<T>(string id, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            return Meta.Readonly.Get<T>(id, session, outerConnection);
        }

        public static IEnumerable<T> GetAll<T>(ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            return Meta.Readonly.GetAll<T>(session, outerConnection);
        }

        public static IEnumerable<T> GetAllBrief<T>(ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaDataBrief
        {
            return Meta.Readonly.GetAllBrief<T>(session, outerConnection);
        }
    }
}
