/*
 * An updater with an extra Commit step that returns further transactional results.
 */
using System.Collections.Generic;

namespace SaaS.StandardizedMetadata
{
    public interface ITransactionalMetadataUpdate : IMetadataUpdate
    {
        IEnumerable<TransactionalResult> Commit();
    }
}
