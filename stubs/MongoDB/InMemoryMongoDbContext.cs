// Stands in for a MongoDB server behind the program's IMongoDbContext (006_ServiceManager/src/MongoBase), which the
// incident correlation store (002_DataLayer/src/Mongo) reads and writes; no MongoDB server can be had here. The documents
// are kept in memory per database and collection, shared by every context of the process, and found by the filter's
// expression compiled over them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using ServiceManager.MongoBase.Interfaces;

namespace MongoDBStandIn
{
	public class InMemoryMongoDbContext<TDocument> : IMongoDbContext<TDocument, Guid>
	{
		private static readonly ConcurrentDictionary<string, List<TDocument>> Collections = new ConcurrentDictionary<string, List<TDocument>>(StringComparer.OrdinalIgnoreCase);

		protected string DatabaseName { get; private set; }

		protected string CollectionName { get; private set; } = typeof(TDocument).Name;

		/// <summary>The documents of one collection of one database (a copy).</summary>
		public static List<TDocument> Documents(string databaseName, string collectionName)
		{
			var collection = Collection(databaseName, collectionName);
			lock (collection)
				return collection.ToList();
		}

		public void ChangeDatabase(string databaseName, string collectionName)
		{
			DatabaseName = databaseName;
			CollectionName = collectionName;
		}

		public virtual Task<TDocument> GetOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.FromResult(Documents(DatabaseName, CollectionName).FirstOrDefault(filter.Compile()));
		}

		public Task AddOneAsync(TDocument document, CancellationToken cancellationToken = default(CancellationToken))
		{
			var collection = Collection(DatabaseName, CollectionName);
			lock (collection)
				collection.Add(document);
			return Task.CompletedTask;
		}

		public Task ReplaceAysnc(Expression<Func<TDocument, bool>> filter, TDocument document, bool isUpsert, CancellationToken cancellationToken = default(CancellationToken))
		{
			var collection = Collection(DatabaseName, CollectionName);
			lock (collection)
			{
				int index = collection.FindIndex(new Predicate<TDocument>(filter.Compile()));
				if (index >= 0)
					collection[index] = document;
				else if (isUpsert)
					collection.Add(document);
			}
			return Task.CompletedTask;
		}

		public Task DeleteOneAsync(Expression<Func<TDocument, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
		{
			var collection = Collection(DatabaseName, CollectionName);
			lock (collection)
			{
				int index = collection.FindIndex(new Predicate<TDocument>(filter.Compile()));
				if (index >= 0)
					collection.RemoveAt(index);
			}
			return Task.CompletedTask;
		}

		private static List<TDocument> Collection(string databaseName, string collectionName)
		{
			return Collections.GetOrAdd((databaseName ?? string.Empty) + "/" + (collectionName ?? string.Empty), _ => new List<TDocument>());
		}
	}
}
