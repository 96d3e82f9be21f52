/*
 * Generic insert, update and delete of typed metadata definitions. Each operation has two
 * overloads: without an IConnection it returns a sequence of TransactionalResult, and with an
 * IConnection it returns nothing.
 */
using System.Collections.Generic;
using SaaS.StandardizedMetadata;

namespace DataLayer
{
    public interface ITypedMetadataUpdate
    {
        IEnumerable<TransactionalResult> Insert<T>(T definition, ISessionContext sessionContext);
        void Insert<T>(T definition, ISessionContext sessionContext, IConnection connection);

        IEnumerable<TransactionalResult> Update<T>(T definition, ISessionContext sessionContext);
        void Update<T>(T definition, ISessionContext sessionContext, IConnection connection);

        IEnumerable<TransactionalResult> Delete<T>(string id, ISessionContext sessionContext);
        void Delete<T>(string id, ISessionContext sessionContext, IConnection connection);
    }
}
