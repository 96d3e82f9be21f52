/*
 * Read-side contract for metadata of type T, fetched per session with an optional outer
 * connection. Lookups narrow results by id, id list, a Record expression for the database, or an
 * in-memory predicate over T; brief variants return IReadOnlyMetaDataBrief types. The reset
 * members clear cached entries by app and item type, by list of types, or by metadata type and
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using HEAT.Cache;
using HEAT.Cache.Contract;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Revisions.R1
{
	public interface IMetaDataRegistry
	{
		/// <summary>
		/// outerConnection defaults to null, the same as in each overload below that takes it.
		/// </summary>
		T Get<T>(string id, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData;

		IEnumerable<T> GetAll<T>(ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData;

		IEnumerable<T> GetAll<T>(ISessionContext session, Expression<Func<Record, bool>> dbWhere, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData;

		/// <summary>
		/// This overload also requires new() on T, unlike the other GetAll overloads.
		/// </summary>
		IEnumerable<T> GetAll<T>(ISessionContext session, Func<T, bool> metadataCondition, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, new();

		IEnumerable<T> GetAll<T>(ISessionContext session, string[] ids, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData;

		IEnumerable<T> GetAllBrief<T>(ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaDataBrief;

		IEnumerable<T> GetAllBrief<T>(ISessionContext session, Expression<Func<Record, bool>> customWhere, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaDataBrief;

		/// <summary>
		/// Takes an app id, a cache item type and an update kind; ResetCacheList takes several item
		/// types at once.
		/// </summary>
		void ResetCache(string appId, ISessionContext session, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind);

		void ResetCacheList(string appId, ISessionContext session, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind);

		void ResetCacheItem(string id, Type metadataType, ISessionContext sessionContext);

		/// <summary>
		/// Resets several ids of one metadata type; unlike ResetCacheItem it accepts an outer
		/// connection.
		/// </summary>
		void ResetCacheItems(Type metadataType, ISessionContext sessionContext, string[] ids, IConnection outerConnection = null);
	}
}
