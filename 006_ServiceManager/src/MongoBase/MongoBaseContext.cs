/*
 * Base class over the MongoDB driver holding one client and one current collection. ChangeDatabase
 * must run first; after that, each operation passes straight through to the driver collection.
 * Subclasses supply AddAdditionalSettings, which adjusts a collection when it is selected.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Driver;
using ServiceManager.MongoBase.Interfaces;

namespace ServiceManager.MongoBase
{
    public abstract class MongoBaseContext<TDocument, TKey> : IMongoDbContext<TDocument, TKey>
    {
        private readonly IMongoClient _client;
        private IMongoCollection<TDocument> _collection;

        protected MongoBaseContext(IMongoClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
        }

        /// <summary>
        /// Throws InvalidOperationException until ChangeDatabase has succeeded once, so every
        /// operation below fails fast while no target is set.
        /// </summary>
        protected IMongoCollection<TDocument> Collection
        {
            get
            {
                if (_collection == null)
                {
                    throw new InvalidOperationException("ChangeDatabase must be called before the collection is used.");
                }

                return _collection;
            }
        }

        public void ChangeDatabase(string databaseName, string collectionName)
        {
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }

            // A null or empty collection name falls back to the document type's name; for example,
            // a TDocument class named Order uses collection "Order".
            var collection = _client.GetDatabase(databaseName).GetCollection<TDocument>(string.IsNullOrEmpty(collectionName) ? typeof(TDocument).Name : collectionName);
            AddAdditionalSettings(collection);
            // Assigned only after the settings hook returns, so if the hook throws, the previously
            // selected collection stays in place.
            _collection = collection;
        }

        public Task<TDocument> GetOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns the first match, or the type's default (null for reference types) when
            // nothing matches.
            return Collection.Find(filter).FirstOrDefaultAsync(cancellationToken);
        }

        public Task AddOneAsync(TDocument document, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Collection.InsertOneAsync(document, null, cancellationToken);
        }

        public Task ReplaceAysnc(Expression<Func<TDocument, bool>> filter, TDocument document, bool isUpsert, CancellationToken cancellationToken = default(CancellationToken))
        {
            // With isUpsert true, a document is inserted when the filter matches none, and at most
            // one matching document is replaced.
            return Collection.ReplaceOneAsync(filter, document, new ReplaceOptions { IsUpsert = isUpsert }, cancellationToken);
        }

        public Task DeleteOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Collection.DeleteOneAsync(filter, cancellationToken);
        }

        protected abstract void AddAdditionalSettings(IMongoCollection<TDocument> mongoCollection);
    }
}
