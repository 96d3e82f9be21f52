using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataLayer
{
    using System.Collections.Generic;

    public interface IAsyncQueryResult : IAsyncEnumerable<Record>
    {
        Task<int> GetFieldCount();

        Task<IFieldMetaData> GetFieldDef(int i);

        Task<Type> GetFieldType(int i);

        /// <summary>
        /// Gets the name of a particular field in the query. Useful for outer joins that return query results in the case the
        /// field is NULL.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        Task<string> GetQueryFieldName(int i);

        /// <summary>
        /// Checks whether query substitutions resulting in a query field actually substituted something. Useful for outer joins
        /// that return query results in the case the field is NULL.
        /// </summary>
        /// <param name="queryField"></param>
        /// <returns></returns>
        Task<bool> IsValueSubstituted(QueryField queryField);
    }
}
