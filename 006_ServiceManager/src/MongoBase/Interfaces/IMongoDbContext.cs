/*
 * Contract for a document store. A database and collection are selected first; single documents
 * matched by a predicate expression are then found, inserted, replaced (optionally upserting) or
 * deleted, each call taking an optional cancellation token.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceManager.MongoBase.Interfaces
{
    public interface IMongoDbContext<TDocument, TKey>
    {
        /// <summary>
        /// MongoBaseContext requires this call before any other member is used.
        /// </summary>
        void ChangeDatabase(string databaseName, string collectionName);

        Task<TDocument> GetOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken));

        Task AddOneAsync(TDocument document, CancellationToken cancellationToken = default(CancellationToken));

        Task ReplaceAysnc(Expression<Func<TDocument, bool>> filter, TDocument document, bool isUpsert, CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken));
    }
}
