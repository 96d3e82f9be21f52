/*
 * Loads, caches and saves metadata definitions that are stored as JSON rows in database tables,
 * one table per metadata kind with one or two id columns. MetaDataRepository maps each metadata
 * interface and class to its table by scanning attributes once at construction. It sends every
 * read through a caching strategy keyed by tenant, type name, id and language pack, and every
 * write through a data strategy followed by its processor chain. Outside validation contexts
 * DbDataStrategy works on the database and WebCachingStrategy or InternalServicesCachingStrategy
 * hold items in the shared cache. Inside one, ValidatorVirtualDataStrategy and
 * ValidatorVirtualCachingStrategy keep changes in memory over the database and record each item's
 * earlier value in a ValidatorRestoreCachingStrategy. Writes lock on one object per tenant and
 * table, and affected cache keys are cleared at once or when the caller's transaction completes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using DataLayer.CompositeObjects;
using DataLayer.LinqPad;
using DataLayer.Localization;
using DataLayer.Log;
using DataLayer.MetaData.ReverseIndex;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Remotion.Linq.Parsing.Structure;
using SaaS.ComponentConfigDefinition;
using SaaS.Shared.Expressions.Extensions;
using SaaS.StandardizedMetadata;
using ServiceManager.Logging;

namespace DataLayer.Revisions.R1
{
    internal partial class MetaDataRepository : IMetaDataRegistry, IMetaDataRepository
    {
        /// <summary>
        /// Passed to MakeKey in the id position, not as the suffix, so a type's id list is cached
        /// under a key shaped like that of an item whose id is this text, always built with the
        /// session's default language pack. GetAll, GetAllBrief, ClearIDsKey,
        /// ClearMetaItemCacheKeysInternal and the validator data strategy all build it this way, so
        /// they must be changed together.
        /// </summary>
        internal const string IDsCacheKeySuffix = "IDs";
        /// <summary>
        /// Suffix that MakeKey appends after an item id for the brief form of that item, so the
        /// full item and its brief copy can both be cached for one id; ClearItemCache and
        /// ClearMetaItemCacheKeysInternal always remove both key forms together.
        /// </summary>
        internal const string BriefCacheKeySuffix = "Brief";

        /// <summary>
        /// Database strategy used for sessions that are not a validation context; GetDataStrategy
        /// decides on every call which strategy a session gets.
        /// </summary>
        private readonly IMetaDataDataStrategy _dataStrategy;
        /// <summary>
        /// Created on the first read of VirtualDataStrategy and then reused, so all
        /// validation-context sessions of this repository share one validator data strategy.
        /// </summary>
        private ValidatorVirtualDataStrategy _virtualDataStrategy;
        /// <summary>
        /// Created on the first read of VirtualCachingStrategy. The single instance is both the
        /// cache that GetCacheStrategy hands to validation sessions and the store that the
        /// validator data strategy reads and writes, so both see the same in-memory items.
        /// </summary>
        private ValidatorVirtualCachingStrategy _virtualCachingStrategy;
        /// <summary>
        /// Processors run in array order: ShouldLoad and AfterLoad inside the load functions built
        /// by CreateLoadFunction, and AfterInsert, AfterUpdate or AfterDelete after a write. An
        /// empty array skips them all; a null array is rejected by the constructor.
        /// </summary>
        private readonly IMetaDataProcessor[] _filterChain;

        private ValidatorVirtualDataStrategy VirtualDataStrategy
        {
            // Lazy creation; every later read returns the same instance.
            get { return _virtualDataStrategy ?? (_virtualDataStrategy = new ValidatorVirtualDataStrategy()); }
        }

        /// <summary>
        /// Caching strategy fixed at construction and returned by GetCacheStrategy for every
        /// session outside a validation context.
        /// </summary>
        internal IMetaDataCachingStrategy CachingStrategy { get; }

        internal ValidatorVirtualCachingStrategy VirtualCachingStrategy
        {
            get
            {
                // Lazy creation, as for VirtualDataStrategy; the ValidatorVirtualCachingStrategy
                // constructor also creates the restore cache that SetVirtualCache later hands to
                // the validator data strategy.
                return (_virtualCachingStrategy ?? (_virtualCachingStrategy = new ValidatorVirtualCachingStrategy()));
            }
        }

        /// <summary>
        /// Builds a repository that reads the database and caches items in the shared cache with
        /// the default cache configuration.
        /// </summary>
        public static MetaDataRepository CreateForWeb(params IMetaDataProcessor[] filterChain)
        {
            return new MetaDataRepository(new DbDataStrategy(), new WebCachingStrategy(), filterChain);
        }

        /// <summary>
        /// Builds a repository whose shared-cache entries are inserted with an absolute expiration
        /// of the given number of minutes, and whose Clear and ClearList requests do nothing.
        /// </summary>
        public static MetaDataRepository CreateForInternalServices(int absoluteCacheExpirationInMinutes,
            params IMetaDataProcessor[] filterChain)
        {
            var cachingStrategy = new InternalServicesCachingStrategy(absoluteCacheExpirationInMinutes);

            return new MetaDataRepository(new DbDataStrategy(), cachingStrategy, filterChain);
        }


        /// <summary>
        /// Filled only by the constructor and only read afterwards. Keys are metadata interfaces
        /// marked with MetaDataInterfaceAttribute and concrete metadata classes with their
        /// subclasses; each value holds the class to deserialize into, its table, its id columns
        /// and its parent reference field. GetTypeInfo throws for any type that is not a key.
        /// </summary>
        private readonly Dictionary<Type, MetaTypeInfo> _metaTypesMapping = new Dictionary<Type, MetaTypeInfo>();
        /// <summary>
        /// One lock object per tenant and table, created on demand by GetSyncObject and never
        /// removed, so the same tenant and table always get the same object.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();
        

        
        /// <summary>
        /// Builds the type map in two passes over the types of the assembly that defines
        /// IReadOnlyMetaData: the first maps marked interfaces of read-only classes, the second
        /// maps classes implementing IMetaData and their subclasses. A subclass carrying its own
        /// MetaDataTypeAttribute makes either pass throw MetadataRepositoryException, so metadata
        /// types never inherit from one another. Null arguments throw ArgumentNullException before
        /// any scanning.
        /// </summary>
        public MetaDataRepository(IMetaDataDataStrategy dataStrategy, IMetaDataCachingStrategy cachingStrategy,
            params IMetaDataProcessor[] filterChain)
        {
            if (dataStrategy == null) throw new ArgumentNullException("dataStrategy");
            if (cachingStrategy == null) throw new ArgumentNullException("cachingStrategy");
            if (filterChain == null) throw new ArgumentNullException("filterChain");

            _dataStrategy = dataStrategy;
            CachingStrategy = cachingStrategy;
            _filterChain = filterChain;

            // Only this assembly is scanned, so metadata types defined in other assemblies are
            // never mapped and GetTypeInfo rejects them.
            var assembly = typeof(IReadOnlyMetaData).Assembly;
            var types = assembly.GetTypes();

            // First pass: classes that implement IReadOnlyMetaData and carry
            // MetaDataTypeAttribute.
            foreach (var revType in types
                .Where(
                    t => t.GetInterfaces().Contains(typeof(IReadOnlyMetaData)) &&
                        t.GetCustomAttributes(typeof(MetaDataTypeAttribute), false).Any()
                )
            )
            {
                // Each marked interface of the class is mapped to the class, so callers can ask by
                // interface and still get the class's table and id columns.
                foreach (var i in revType.GetInterfaces()
                    .Where(i => i.GetCustomAttributes(typeof(MetaDataInterfaceAttribute), false).Length != 0))
                {
                    var mainAttr = (MetaDataTypeAttribute)revType.GetCustomAttributes(typeof(MetaDataTypeAttribute), false)[0];
                    // A second id column is used only when the attribute names one: IdField "A"
                    // with SecondIdField "B" gives ["A", "B"], while an empty SecondIdField gives
                    // just ["A"]. This column order is the order of the parts of a composite id
                    // everywhere in the file.
                    var idFields = string.IsNullOrEmpty(mainAttr.SecondIdField)
                        ? new[] { mainAttr.IdField }
                        : new[] { mainAttr.IdField, mainAttr.SecondIdField };

                    var parentReferenceField = GetParentReferenceField(revType);
                    var typeInfo = new MetaTypeInfo(revType, mainAttr.TableName, idFields,
                        parentReferenceField);

                    // The ContainsKey check keeps the first class found for an interface, so an
                    // interface implemented by several metadata classes maps to whichever class
                    // the scan reaches first.
                    if (!_metaTypesMapping.ContainsKey(i))
                        _metaTypesMapping.Add(i, typeInfo);

                    // Subclasses share the base class's table and id columns; the check below
                    // stops a subclass from declaring a table of its own.
                    foreach (var derivedType in types.Where(t => t.IsSubclassOf(revType)))
                    {
                        if (derivedType.GetCustomAttributes(typeof(MetaDataTypeAttribute), false).Length != 0)
                            throw new MetadataRepositoryException(
                                $"Metadata Type {derivedType.FullName} inherits from another Metadata Type {revType.FullName}.");

                        // Only marked interfaces that the base class does not already implement
                        // are mapped to the subclass, so inherited interfaces keep pointing at the
                        // base class; these entries carry no parent reference field.
                        foreach (var derivedInterface in derivedType.GetInterfaces()
                            .Where(di => di.GetCustomAttributes(typeof(MetaDataInterfaceAttribute), false).Length != 0 && !di.IsAssignableFrom(revType))
                        )
                        {
                            if (!_metaTypesMapping.ContainsKey(derivedInterface))
                                _metaTypesMapping.Add(derivedInterface,
                                    new MetaTypeInfo(derivedType, typeInfo.Table, typeInfo.IdFields, null));
                        }
                    }
                }
            }

            // Second pass: classes implementing IMetaData with MetaDataTypeAttribute are mapped
            // under their own class type. It uses Add rather than a ContainsKey check, so a class
            // reached twice here throws ArgumentException.
            foreach (var revType in types
                .Where(t => t.GetInterfaces().Contains(typeof(IMetaData)) && t.GetCustomAttributes(typeof(MetaDataTypeAttribute), false).Any())
            )
            {
                var mainAttr = (MetaDataTypeAttribute)revType.GetCustomAttributes(typeof(MetaDataTypeAttribute), false)[0];
                var idFields = string.IsNullOrEmpty(mainAttr.SecondIdField)
                    ? new[] { mainAttr.IdField }
                    : new[] { mainAttr.IdField, mainAttr.SecondIdField };

                // The parent reference field found on the class is later used by DbDataStrategy to
                // name the parent entity in change logs.
                var parentReferenceField = GetParentReferenceField(revType);
                var typeInfo = new MetaTypeInfo(revType, mainAttr.TableName, idFields, parentReferenceField);
                _metaTypesMapping.Add(revType, typeInfo);

                foreach (var derivedType in types.Where(t => t.IsSubclassOf(revType)))
                {
                    if (derivedType.GetCustomAttributes(typeof(MetaDataTypeAttribute), false).Length != 0)
                        throw new MetadataRepositoryException(
                            $"Metadata Type {derivedType.FullName} inherits from another Metadata Type {revType.FullName}.");

                    // Unlike the first pass, each subclass gets the parent reference field found
                    // on its own properties, while the table and id columns still come from the
                    // base class.
                    var derivedRefField = GetParentReferenceField(derivedType);
                    _metaTypesMapping.Add(derivedType, new MetaTypeInfo(derivedType, typeInfo.Table, typeInfo.IdFields, derivedRefField));
                }
            }
        }

        /// <summary>
        /// Returns the name of the first public property that carries ObjectTypeFieldAttribute,
        /// inherited attributes included, or null when no property has it; reflection returns
        /// properties in no guaranteed order, so with several marked properties the choice is not
        /// defined.
        /// </summary>
        private static string GetParentReferenceField(Type revType)
        {
            return revType.GetProperties()
                .Select(propertyInfo => new { propertyInfo, objectTypeAttrs = propertyInfo.GetCustomAttributes(typeof(ObjectTypeFieldAttribute), true) })
                .Where(a => a.objectTypeAttrs != null && a.objectTypeAttrs.Length != 0).Select(a => a.propertyInfo.Name).FirstOrDefault();
        }

        /// <summary>
        /// Delegates with a null filter; the cast selects the expression overload, since a bare
        /// null would be ambiguous among the overloads taking a Func or a string array.
        /// </summary>
        public IEnumerable<T> GetAll<T>(ISessionContext session, IConnection outerConnection = null) 
            where T : class, IReadOnlyMetaData
        {
            return GetAll<T>(session, (System.Linq.Expressions.Expression<Func<Record, bool>>)null, outerConnection);
        }

        /// <summary>
        /// Returns cached items first, then loads the rest through the data strategy. The id list
        /// comes from the cache when there is no filter and from a fresh query when there is one;
        /// uncached ids are loaded in one query filtered by an IN condition, combined with dbWhere
        /// when given. The result holds cached items followed by newly loaded ones, not the order
        /// of the id list.
        /// </summary>
        public IEnumerable<T> GetAll<T>(ISessionContext session, System.Linq.Expressions.Expression<Func<Record, bool>> dbWhere, IConnection outerConnection = null) 
            where T : class, IReadOnlyMetaData
        {
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();
            // Key of the cached id list; it uses the default language pack, so one list serves
            // every language.
            var key = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);

            // This sync object will ensure no other thread attempts to load the same metadata type while the data 
            // is being loaded from the db. the sync object is especific for type/customer since data strategies run against
            // the tenant context.
            var syncObject = GetSyncObject(typeInfo, session);
            // Only the unfiltered id list is cached, because a filtered list depends on the
            // expression; a filtered call therefore queries the ids every time.
            var ids = dbWhere == null
                ? GetCacheStrategy(session).GetItem(key, () => LoadIDs<T>(session, null, outerConnection), syncObject, session)
                : LoadIDs<T>(session, dbWhere, outerConnection);

            string[] idsToRetrieve;
            string[] cachedIds;
            // Splits the ids into those already cached, which fill result, and those still to
            // load.
            var result = GetCachedMetadataItems<T>(ids, typeInfo, session, out idsToRetrieve, out cachedIds);
            if (idsToRetrieve.Length != 0)
            {
                // For fewer than 2100 ids this returns an IN condition and sets idsToRetrieve to
                // null; at 2100 or more with a single id column it returns null and leaves
                // idsToRetrieve set, so the data strategy reads the table and keeps the wanted ids
                // in memory.
                var filterExpression = GetIdFilterCondition(typeInfo, ref idsToRetrieve);
                // Three cases: an IN condition and a filter are combined with And; with no IN
                // condition (2100 or more ids) the filter is used alone, so every row matching
                // dbWhere is read; with no filter the IN condition, or null, is used as it is.
                if (dbWhere != null && filterExpression != null)
                {
                    filterExpression = filterExpression.And(dbWhere);
                }
                else if (dbWhere != null)
                {
                    filterExpression = dbWhere;
                }
                // Reads the remaining definitions, passes each through the cache and the processor
                // chain, and appends the results to result.
                LoadDefinitions(result, typeInfo, syncObject, null, filterExpression, idsToRetrieve, session, outerConnection);
            }

            return result;
        }

        public IEnumerable<T> GetAll<T>(ISessionContext session, Func<T, bool> metadataCondition, IConnection outerConnection = null) 
            where T : class, IReadOnlyMetaData, new()
        {
            return new List<T>();
        }

        /// <summary>
        /// Returns the items for the given ids without consulting the cached id list; ids with no
        /// row are simply absent. A duplicated id that is cached is returned once per occurrence,
        /// while uncached duplicates end up in one IN condition and come back once.
        /// </summary>
        public IEnumerable<T> GetAll<T>(ISessionContext session, string[] ids, IConnection outerConnection = null) 
            where T : class, IReadOnlyMetaData
        {
            if (session == null) throw new ArgumentNullException("session");
            // An empty array gives an empty list without reaching the data strategy.
            if (ids == null) throw new ArgumentNullException("ids");

            var typeInfo = GetTypeInfo<T>();

            // This sync object will ensure no other thread attempts to load the same metadata type while the data 
            // is being loaded from the db. the sync object is especific for type/customer since data strategies run against
            // the tenant context.
            var syncObject = GetSyncObject(typeInfo, session);

            string[] idsToRetrieve;
            string[] cachedIds;
            var result = GetCachedMetadataItems<T>(ids, typeInfo, session, out idsToRetrieve, out cachedIds);
            if (idsToRetrieve.Length != 0)
            {
                var filterExpression = GetIdFilterCondition(typeInfo, ref idsToRetrieve);
                LoadDefinitions(result, typeInfo, syncObject, null, filterExpression, idsToRetrieve, session, outerConnection);
            }

            return result;
        }

        /// <summary>
        /// Delegates with no filter, so the id list is read from the cache.
        /// </summary>
        public IEnumerable<T> GetAllBrief<T>(ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaDataBrief
        {
            return GetAllBrief<T>(session, null, outerConnection);
        }

        /// <summary>
        /// Returns brief items: ids come from the cached list or a filtered query, each id is
        /// looked up under its brief key, and only the missing ones are read with the data
        /// strategy's brief query. Newly read briefs are cached one by one after passing the
        /// processor chain, and items the chain rejects are dropped.
        /// </summary>
        public IEnumerable<T> GetAllBrief<T>(ISessionContext session, System.Linq.Expressions.Expression<Func<Record, bool>> customWhere, IConnection outerConnection = null) 
            where T : class, IReadOnlyMetaDataBrief
        {
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();

            var key = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);

            // This sync object will ensure no other thread attempts to load the same metadata type while the data 
            // is being loaded from the db. the sync object is especific for type/customer since data strategies run against
            // the tenant context.
            var syncObject = GetSyncObject(typeInfo, session);

            var cachingStrategy = GetCacheStrategy(session);
            // Same rule as in GetAll: only the unfiltered id list is cached.
            var ids = customWhere == null
                ? cachingStrategy.GetItem(key, () => LoadIDs<T>(session, null, outerConnection), syncObject, session)
                : LoadIDs<T>(session, customWhere, outerConnection);

            var toload = new List<string>();
            var result = new List<T>(ids.Length);

            foreach (var id in ids)
            {
                // Brief keys use the session's current language pack, while the id list key above
                // uses the default one.
                var briefKey = MakeKey(session, session.LanguagePack(), typeInfo.Type, id, BriefCacheKeySuffix);
                // An id is reloaded only when its brief key is absent; when the key is present but
                // TryGetItem yields no item, the id is neither returned nor reloaded.
                if (cachingStrategy.IsInCache(briefKey))
                {
                    T inCache;
                    if (cachingStrategy.TryGetItem(briefKey, out inCache) && inCache != null)
                    {
                        result.Add(inCache);
                    }
                }
                else
                {
                    toload.Add(id);
                }
            }
            // Every brief was cached, so no query runs.
            if (toload.Count == 0) return result;

            System.Linq.Expressions.Expression<Func<Record, bool>> filterExpression = null;
            // Under 50 missing ids the query filters with IN on the first id column; at 50 or more
            // it runs with no filter, reads every brief row of the table, and the Where below
            // keeps the missing ids. So 49 missing ids give one IN query, and 50 give a full table
            // read.
            if (toload.Count < 50)
            {
                filterExpression = r => SQLFunctions.In(r.tf[typeInfo.IdFields[0]], toload);
            }

            // Each brief read from the database goes through GetItem with a load function that
            // just returns it, so it is cached under its brief key after passing the processor
            // chain; null results are dropped. The query is lazy and runs inside AddRange.
            var loaded = LoadBrief<T>(filterExpression, session, outerConnection).Where(i => toload.Contains(i.Id)).Select(i =>
                cachingStrategy.GetItem(
                    MakeKey(session, session.LanguagePack(), typeInfo.Type, i.Id, BriefCacheKeySuffix),
                    CreateLoadFunction<T>((argId, argSession, argConnection, argMapping) => i, i.Id, typeInfo, session,
                        outerConnection), syncObject, session)).Where(i => i != null);
            result.AddRange(loaded);

            return result;
        }

        /// <summary>
        /// Builds the string form of a general-category cache key from the tenant's application id,
        /// a type name, the id and an optional suffix, adding the language pack unless the type is
        /// marked LanguagePackIndependent.
        /// </summary>
        private static string MakeKey(ISessionContext session, string languagePack, Type type, string id, string suffix = null)
        {
            // Classes whose direct base class is QuickActionMetaData use the base name, so all
            // such subclasses share one key name and one id addresses one entry whichever subclass
            // is asked for.
            var typeName = type.BaseType == typeof(QuickActionMetaData)
                ? typeof(QuickActionMetaData).Name
                : type.Name;

            var key = suffix == null ? new HeatCacheKey(HeatCacheItemType.CacheGeneral, session.ApplicationID(), typeName, id)
                    : new HeatCacheKey(HeatCacheItemType.CacheGeneral, session.ApplicationID(), typeName, id, suffix);

            // Marked types get keys without a language pack, so the keys built for every pack are
            // identical; for those types the Union in ClearItemCache collapses them into one key
            // per id.
            if(type.GetCustomAttribute(typeof(LanguagePackIndependent), true) == null)
                key.LanguagePack = languagePack;

            return key.ToString();
        }

        /// <summary>
        /// Removes the full and brief keys of one id for every supported language pack at once;
        /// unlike ResetCacheItems it leaves the cached id list alone and never waits for a
        /// transaction.
        /// </summary>
        public void ResetCacheItem(string id, Type metadataType, ISessionContext sessionContext)
        {
            var typeInfo = GetTypeInfo(metadataType);
            ClearItemCache(typeInfo, sessionContext, id);
        }

        /// <summary>
        /// Uses the same path as writes, so the id list key is cleared too, and with an outer
        /// connection the timing follows the ReduceCacheResetCall setting and the connection's
        /// TransactionComplete event.
        /// </summary>
        public void ResetCacheItems(Type metadataType, ISessionContext sessionContext, string[] ids, IConnection outerConnection = null)
        {
            var typeInfo = GetTypeInfo(metadataType);
            ClearMetaItemCacheKeys(ids, typeInfo, sessionContext, outerConnection);
        }

        /// <summary>
        /// Clears only the cached id list of a type. When T is not in the type map, its table is
        /// looked up in MetaDBMaintain's type-to-table map, and the first mapped type using that
        /// table, compared ignoring case, is cleared instead; when no mapped type uses it, nothing
        /// is cleared.
        /// </summary>
        public void NotifyChange<T>(ISessionContext session)
        {
            if (session == null) throw new ArgumentNullException("session");

            Type type;
            if (!_metaTypesMapping.ContainsKey(typeof(T)))
            {
                var typeTables = MetaDBMaintain.GetTypeTables();
                var table = typeTables[typeof(T)];
                var metaTypeInfo = _metaTypesMapping.Values.FirstOrDefault(m => m.Table.Equals(table, StringComparison.OrdinalIgnoreCase));
                if (metaTypeInfo == null) return;

                type = metaTypeInfo.Type;
            }
            else
            {
                type = GetTypeInfo<T>().Type;
            }

            ClearIDsKey(type, session);
        }

        /// <summary>
        /// Inserts under the tenant and table lock: clears cache keys of the id, writes through the
        /// data strategy, then runs every processor's AfterInsert, all while holding the lock.
        /// Returns the same instance, with LastModified set here and, under DbDataStrategy,
        /// Revision set by the write.
        /// </summary>
        public T Insert<T>(T value, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            if (value == null) throw new ArgumentNullException("value");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();
            // Passing the time through SqlDateTime rounds it to the precision of the SQL Server
            // DATETIME type, steps of about 1/300 second, so the value kept in memory equals the
            // stored one; 12:00:00.004 becomes 12:00:00.003. The LastModified comparison in
            // DbDataStrategy.Update relies on both sides matching.
            value.LastModified = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);

            // Writes to the same tenant and table run one at a time; types sharing a table, such
            // as subclasses, share one lock.
            lock (GetSyncObject(typeInfo, session))
            {
                // Without an outer connection the keys are cleared here, before the write; with
                // one, whether they are cleared now, when the transaction completes, or both
                // depends on the ReduceCacheResetCall setting.
                ClearMetaItemCacheKeys(new[] { value.Id }, typeInfo, session, outerConnection);
                // The context holds the same instance that is written, so processors see any
                // properties the data strategy sets on it.
                var context = new MetaDataProcessorContext(value.Id, typeInfo.Type, value, typeInfo.Table, session);
                GetDataStrategy(session).Insert<T>(value, typeInfo, value.LastModified, session, outerConnection);

                foreach (var filter in _filterChain)
                    filter.AfterInsert(context, outerConnection);
            }

            return value;
        }

        /// <summary>
        /// Like Insert but leaves the value's LastModified and ModifiedBy as given: DbDataStrategy
        /// stores those instead of the current time and login, and does not save named
        /// relationships.
        /// </summary>
        public T PatchInsert<T>(T value, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            if (value == null) throw new ArgumentNullException("value");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();

            lock (GetSyncObject(typeInfo, session))
            {
                ClearMetaItemCacheKeys(new[] { value.Id }, typeInfo, session, outerConnection);
                GetDataStrategy(session).PatchInsert<T>(value, typeInfo, session, outerConnection);
                var context = new MetaDataProcessorContext(value.Id, typeInfo.Type, value, typeInfo.Table, session);

                foreach (var filter in _filterChain)
                    filter.AfterInsert(context, outerConnection);
            }

            return value;
        }

        /// <summary>
        /// Loads the stored version first (except for searches), writes under the lock, then clears
        /// cache keys and runs AfterUpdate outside the lock. Returns the same instance with
        /// LastModified replaced by the time written.
        /// </summary>
        public T Update<T>(T metadata, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            if (metadata == null) throw new ArgumentNullException("metadata");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();

            IReadOnlyMetaData oldMetadata = null;
            // Searches skip the pre-load, so the data strategy gets a null old version; in a
            // validation context that makes an update of a search not already in the validator
            // cache throw a warning exception.
            if (typeInfo.Type != typeof(SearchMetaData))
                oldMetadata = Load<T>(metadata.Id, session, outerConnection);

            lock (GetSyncObject(typeInfo, session))
            {
                // The rounded time is copied to the object only after the data strategy returns,
                // so if the write throws, for example because the stored LastModified no longer
                // matches, the caller's object keeps its old LastModified.
                var newLastModified = DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc);
                GetDataStrategy(session).Update<T>(metadata, oldMetadata, typeInfo, newLastModified, session, outerConnection);
                metadata.LastModified = newLastModified;
            }

            // Requested after the write, so readers refill the cache from the new row; this runs
            // outside the lock.
            ClearMetaItemCacheKeys(new[] { metadata.Id }, typeInfo, session, outerConnection);

            // Skips building a context when there are no processors.
            if (_filterChain.Any())
            {
                var context = new MetaDataProcessorContext(metadata.Id, typeInfo.Type, metadata, typeInfo.Table, session);
                foreach (var filter in _filterChain)
                    filter.AfterUpdate(context, outerConnection);
            }

            return metadata;
        }

        /// <summary>
        /// Like Update but the data strategy chooses the stored time: DbDataStrategy writes the
        /// current UTC time without SqlDateTime rounding, and the object's LastModified is not
        /// changed here.
        /// </summary>
        public T PatchUpdate<T>(T value, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            if (value == null) throw new ArgumentNullException("value");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();

            IReadOnlyMetaData oldMetadata = null;
            if (typeInfo.Type != typeof(SearchMetaData))
                oldMetadata = Load<T>(value.Id, session, outerConnection);

            lock (GetSyncObject(typeInfo, session))
            {
                GetDataStrategy(session).PatchUpdate<T>(value, oldMetadata, typeInfo, session, outerConnection);
            }

            ClearMetaItemCacheKeys(new[] { value.Id }, typeInfo, session, outerConnection);

            if (_filterChain.Any())
            {
                var context = new MetaDataProcessorContext(value.Id, typeInfo.Type, value, typeInfo.Table, session);
                foreach (var filter in _filterChain)
                    filter.AfterUpdate(context, outerConnection);
            }

            return value;
        }

        /// <summary>
        /// Deletes one item and runs AfterDelete with a context that holds no instance. Outside
        /// validation contexts a missing item (other than a search) is not an error: the method
        /// returns without deleting or clearing anything.
        /// </summary>
        public void Delete<T>(string id, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            // An empty id throws MetadataRepositoryException rather than ArgumentNullException, as
            // in both Get methods.
            if (string.IsNullOrEmpty(id))
                throw new MetadataRepositoryException($"Attempting to delete {typeof(T).ToMetadataType()} metadata but the provided id is empty.");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();

            object oldMetadata = null;
            if (typeInfo.Type != typeof(SearchMetaData))
            {
                // The stored version is loaded so the data strategy can log it and reset caches of
                // related tables; searches skip this and always reach the delete.
                oldMetadata = Load<T>(id, session, outerConnection);
                if (oldMetadata == null)
                {
                    // Inside a validation context a missing item raises the warning exception
                    // instead of being ignored.
                    if (ChangeLogger.IsValidationContext(session))
                        throw new MetadataRepositoryValidatorWarningException(
                            $"Warning: Attempting to delete {typeof(T).ToMetadataType()} metadata but the provided id {id} doesn't exist.");
                    return;
                }
            }

            lock (GetSyncObject(typeInfo, session))
            {
                // Clears cache keys under the lock before deleting, with the same transaction
                // handling as Insert.
                ClearMetaItemCacheKeys(new[] { id }, typeInfo, session, outerConnection);
                var context = new MetaDataProcessorContext(id, typeInfo.Type, null, typeInfo.Table, session);
                GetDataStrategy(session).Delete<T>(id, typeInfo, session, outerConnection, oldMetadata);

                foreach (var filter in _filterChain)
                    filter.AfterDelete(context, outerConnection);
            }
        }

        /// <summary>
        /// Reads straight from the data strategy: no cache, no processors, and for tables no named
        /// relationships because isUpdateOp stays false. Returns null when no row has the id.
        /// </summary>
        T IMetaDataRepository.Get<T>(string id, ISessionContext session, IConnection outerConnection)
        {
            if (string.IsNullOrEmpty(id))
                throw new MetadataRepositoryException($"Attempting to get {typeof(T).ToMetadataType()} metadata but the provided id is empty.");
            if (session == null) throw new ArgumentNullException("session");

            return Load<T>(id, session, outerConnection);
        }

        /// <summary>
        /// Reads through the cache: the key uses the session's current language pack, and a miss
        /// runs the load function, which loads with isUpdateOp true and applies the processor
        /// chain. The shared-cache strategies do not store a null result, so a missing id is
        /// queried again on every call.
        /// </summary>
        T IMetaDataRegistry.Get<T>(string id, ISessionContext session, IConnection outerConnection)
        {
            if (string.IsNullOrEmpty(id))
                throw new MetadataRepositoryException($"Attempting to get {typeof(T).ToMetadataType()} metadata but the provided id is empty.");
            if (session == null) throw new ArgumentNullException("session");

            var typeInfo = GetTypeInfo<T>();
            var key = MakeKey(session, session.LanguagePack(), typeInfo.Type, id);
            var loadFunction = CreateLoadFunction<T>(Load<T>, id, typeInfo, session, outerConnection);
            var syncObject = GetSyncObject(typeInfo, session);

            return GetCacheStrategy(session).GetItem(key, loadFunction, syncObject, session);
        }

        /// <summary>
        /// Passes the request to the session's caching strategy: WebCachingStrategy only logs a
        /// warning for UpdateAll, InternalServicesCachingStrategy does nothing, and the validator
        /// cache removes every entry of the tenant.
        /// </summary>
        void IMetaDataRegistry.ResetCache(string appId, ISessionContext session, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind)
        {
            GetCacheStrategy(session).Clear(appId, heatCacheItemType, cacheUpdateKind);
        }

        /// <summary>
        /// Same as ResetCache for several item types at once.
        /// </summary>
        void IMetaDataRegistry.ResetCacheList(string appId, ISessionContext session, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind)
        {
            GetCacheStrategy(session).ClearList(appId, heatCacheItemTypeList, cacheUpdateKind);
        }

        /// <summary>
        /// Lists class keys only, leaving out interfaces; subclasses appear with their base class's
        /// table, so several types can map to one table name.
        /// </summary>
        IDictionary<Type, string> IMetaDataRepository.GetTypeTables()
        {
            return _metaTypesMapping
                .Where(typePair => !typePair.Key.IsInterface)
                .ToDictionary(typePair => typePair.Key, typePair => typePair.Value.Table);
        }

        /// <summary>
        /// Returns a queryable built on the re-linq default parser, with translation and execution
        /// left to a MetadataQueryExecutor bound to the given session.
        /// </summary>
        public IQueryable<T> AsQueryable<T>(ISessionContext session)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            return new QueryableMetadata<T>(QueryParser.CreateDefault(), new MetadataQueryExecutor(session));
        }

        /// <summary>
        /// Wraps a load in the processor chain and returns it as a cache factory: the chain can
        /// veto the load before anything is read, and after loading each processor's AfterLoad runs
        /// on a context whose instance is what the factory returns.
        /// </summary>
        private Func<T> CreateLoadFunction<T>(Func<string, ISessionContext, IConnection, bool, T> loadFunc, string id,
            MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            return () =>
            {
                var processingContext = new MetaDataProcessorContext(id, typeInfo.Type, null, typeInfo.Table, session);
                // One refusing processor makes the factory return null before anything is read;
                // the shared-cache strategies then store nothing, while the validator cache stores
                // its not-found marker for the key.
                if (_filterChain.Any(filter => !filter.ShouldLoad(processingContext)))
                    return null;

                // The fourth argument is always true, so loads made for the cache read named
                // relationships for tables.
                var metadata = loadFunc(id, session, outerConnection, true);
                if (metadata != null)
                    processingContext = new MetaDataProcessorContext(id, metadata.GetType(), metadata, typeInfo.Table, session);

                foreach (var filter in _filterChain)
                {
                    // The loop stops as soon as the context holds no instance, so processors never
                    // see a null item; when the load found nothing, no AfterLoad runs.
                    if (processingContext.MetaDataInstance == null)
                        break;

                    filter.AfterLoad(processingContext, outerConnection);
                }

                // Returns the context's instance cast to T.
                return (T)processingContext.MetaDataInstance;
            };
        }

        /// <summary>
        /// Looks up each id under its full-item key with the session's language pack. An id counts
        /// as cached only when TryGetItem yields a non-null item; every other id goes to
        /// idsToRetrieve, including one the validator cache has marked as not found.
        /// </summary>
        private List<T> GetCachedMetadataItems<T>(string[] ids, MetaTypeInfo typeInfo, ISessionContext session,
            out string[] idsToRetrieve, out string[] cachedIds)
            where T : class, IReadOnlyMetaData
        {
            var result = new List<T>(ids.Length);
            var toRetrieve = new List<string>();
            var cached = new List<string>();
            var cacheStrategy = GetCacheStrategy(session);

            foreach (var id in ids)
            {
                var key = MakeKey(session, session.LanguagePack(), typeInfo.Type, id);
                T item;
                if (cacheStrategy.TryGetItem(key, out item) && item != null)
                {
                    cached.Add(id);
                    result.Add(item);
                }
                else if (item == null)
                {
                    toRetrieve.Add(id);
                }
            }

            idsToRetrieve = toRetrieve.ToArray();
            cachedIds = cached.ToArray();
            return result;
        }

        private void LoadDefinitions<T>(List<T> result, MetaTypeInfo typeInfo, object syncObject, Func<T, bool> metadataCondition,
            System.Linq.Expressions.Expression<Func<Record, bool>> dbWhere, string[] idsToRetrieve, ISessionContext session,
            IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            // Reads raw definitions in one query; dbWhere, when given, also stops DbDataStrategy
            // from applying its in-memory id filter.
            var definitions = GetDataStrategy(session).LoadDefinitions<T>(typeInfo, dbWhere, idsToRetrieve, session, outerConnection);
            // Copy of the items that were cached before this call, handed to ReadMetaData so a
            // derived table can take named relationships from its parent table; tables loaded in
            // this same call are not in it.
            var cachedResults = new List<IReadOnlyMetaData>(result);
            var cacheStrategy = GetCacheStrategy(session);

            // Lazy query: for each raw definition, GetItem returns the cached item if one appeared
            // meanwhile, or runs the factory that deserializes this row and applies the processor
            // chain; nulls are dropped. It runs when AddRange enumerates it.
            var loaded = from def in definitions
                         let id = def.Id
                         let key = MakeKey(session, session.LanguagePack(), typeInfo.Type, id)
                         let loadFunc = CreateLoadFunction<T>(
                             (argId, argSession, argConnection, isUpdateOp) =>
                                 ReadMetaData<T>(def, argId, typeInfo, cachedResults, argSession, argConnection, true),
                             id, typeInfo, session, outerConnection)
                         select cacheStrategy.GetItem(key, loadFunc, syncObject, session)
                         into item
                         where item != null
                         select item;

            // metadataCondition, when given, filters only the newly loaded items; items already in
            // result stay as they are.
            result.AddRange(metadataCondition == null ? loaded : loaded.Where(metadataCondition));
        }

        /// <summary>
        /// Chooses between an SQL IN condition and an in-memory id filter. 2099 ids give an IN
        /// condition and idsToRetrieve becomes null; 2100 ids with one id column give null and keep
        /// idsToRetrieve, so DbDataStrategy.LoadDefinitions reads the table and keeps only those
        /// ids; 2100 ids with two id columns throw.
        /// </summary>
        private static System.Linq.Expressions.Expression<Func<Record, bool>> GetIdFilterCondition(MetaTypeInfo typeInfo, ref string[] idsToRetrieve)
        {
            if (idsToRetrieve.Length >= 2100)
            {
                if (typeInfo.IdFields.Length == 1)
                    return null;

                throw new MetadataRepositoryException(
                    $"Metadata queries for more than 2100 items are not supported for type {typeInfo.Type.FullName}.");
            }

            var filterExpression = BuildInExpression(typeInfo, idsToRetrieve);
            // Setting the caller's array to null through ref turns off the in-memory id check in
            // DbDataStrategy.LoadDefinitions, since the IN condition already selects the rows.
            idsToRetrieve = null;
            return filterExpression;
        }

        /// <summary>
        /// Builds an IN condition over the id columns. With one column it is a single IN over the
        /// ids; with two, each id is split into parts and one IN per column is built over that
        /// column's distinct parts, joined with And. Ids (A,1) and (B,2) give first column IN (A,B)
        /// And second column IN (1,2), so a row matches when each of its parts is in its column's
        /// list.
        /// </summary>
        private static System.Linq.Expressions.Expression<Func<Record, bool>> BuildInExpression(MetaTypeInfo typeInfo, string[] ids)
        {
            System.Linq.Expressions.Expression<Func<Record, bool>> result = null;
            if (typeInfo.IdFields.Length == 1)
            {
                var idField = typeInfo.IdFields[0];
                // The lambda captures this copy of the ids.
                var items = ids.ToArray();
                result = r => SQLFunctions.In(r.tf[idField], items);
            }
            else
            {
                var count = ids.Length;
                var idValues = new List<string[]>(typeInfo.IdFields.Length);
                for (var i = 0; i < typeInfo.IdFields.Length; i++)
                    idValues.Add(new string[count]);

                for (var i = 0; i < count; i++)
                {
                    // Meta.GetId splits a composite id into its parts in id-column order; part j
                    // goes into the value list of column j.
                    var idParts = Meta.GetId(ids[i]);
                    for (var j = 0; j < idParts.Length; j++)
                        idValues[j][i] = idParts[j];
                }

                for (var i = 0; i < typeInfo.IdFields.Length; i++)
                {
                    var idField = typeInfo.IdFields[i];
                    var idFieldValues = idValues[i].Distinct().ToArray();
                    // idField, idFieldValues and previous are declared inside the loop body, so
                    // each lambda captures its own column and values rather than those of the last
                    // iteration.
                    var previous = result;
                    result = r => SQLFunctions.In(r.tf[idField], idFieldValues);
                    result = previous != null ? previous.And(result) : result;
                }
            }

            return result;
        }

        /// <summary>
        /// Counterpart of BuildInExpression with NOT IN: with two columns the conditions are joined
        /// with And, so a row is kept only when every one of its parts is absent from its column's
        /// list.
        /// </summary>
        private static System.Linq.Expressions.Expression<Func<Record, bool>> BuildNotInExpression(MetaTypeInfo typeInfo, string[] ids)
        {
            System.Linq.Expressions.Expression<Func<Record, bool>> result = null;
            if (typeInfo.IdFields.Length == 1)
            {
                var idField = typeInfo.IdFields[0];
                var items = ids.ToArray();
                result = r => SQLFunctions.NotIn(r.tf[idField], items);
            }
            else
            {
                var count = ids.Length;
                var idValues = new List<string[]>(typeInfo.IdFields.Length);
                for (var i = 0; i < typeInfo.IdFields.Length; i++)
                    idValues.Add(new string[count]);

                for (var i = 0; i < count; i++)
                {
                    var idParts = Meta.GetId(ids[i]);
                    for (var j = 0; j < idParts.Length; j++)
                        idValues[j][i] = idParts[j];
                }

                for (var i = 0; i < typeInfo.IdFields.Length; i++)
                {
                    var idField = typeInfo.IdFields[i];
                    var idFieldValues = idValues[i].Distinct().ToArray();
                    var previous = result;
                    result = r => SQLFunctions.NotIn(r.tf[idField], idFieldValues);
                    result = previous != null ? previous.And(result) : result;
                }
            }

            return result;
        }


        /// <summary>
        /// Queries the ids of T's table through the session's data strategy, optionally filtered,
        /// as composite id strings.
        /// </summary>
        private string[] LoadIDs<T>(ISessionContext session, System.Linq.Expressions.Expression<Func<Record, bool>> where,
            IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            var typeInfo = GetTypeInfo<T>();
            return GetDataStrategy(session).LoadIDs<T>(typeInfo, where, session, outerConnection).ToArray();
        }
        
        /// <summary>
        /// Reads brief items of T's table through the session's data strategy, using the table, id
        /// columns and mapped class from the type map.
        /// </summary>
        private IEnumerable<T> LoadBrief<T>(System.Linq.Expressions.Expression<Func<Record, bool>> where, ISessionContext content, IConnection outerConnection = null) where T : class, IReadOnlyMetaDataBrief
        {
            var typeInfo = GetTypeInfo<T>();
            return GetDataStrategy(content).LoadDataBrief<T>(typeInfo.Table, typeInfo.IdFields, typeInfo.Type, where, content, outerConnection);
        }

        /// <summary>
        /// Reads one raw row through the session's data strategy and deserializes it, returning
        /// null when there is no row; isUpdateOp decides whether table metadata gets its named
        /// relationships.
        /// </summary>
        private T Load<T>(string id, ISessionContext session, IConnection outerConnection = null, bool isUpdateOp = false)
            where T : class, IReadOnlyMetaData
        {
            var typeInfo = GetTypeInfo<T>();
            var data = GetDataStrategy(session).LoadData<T>(id, typeInfo, session, outerConnection);
            return ReadMetaData<T>(data, id, typeInfo, null, session, outerConnection, isUpdateOp);
        }

        /// <summary>
        /// Turns a raw row into a metadata object: deserializes the JSON, overwrites the system
        /// properties from the row's columns, restores the id properties when the JSON disagrees
        /// with the requested id, and stamps the tenant's metadata revision. Returns null for a
        /// null row.
        /// </summary>
        private T ReadMetaData<T>(RawMetadata rawMeta, string id, MetaTypeInfo typeInfo, IEnumerable<IReadOnlyMetaData> cachedInstances, ISessionContext session, IConnection outerConnection = null, bool isUpdateOp = false)
            where T : class, IReadOnlyMetaData
        {
            if (rawMeta == null) return null;

            // Quick Actions meta JSON objects are serialized using ignorance of default case value properties. 
            // This means that deserialization needs special logic to recognize object types when their meta JSON object are converted to objects.
            // This is the reason why this block exist, it instructs deserializer that the Definition property (a JSON string) 
            // should be deserialized into object of a specific type, not the type requested by callers.
            IReadOnlyMetaData container;
            // Chosen by T: any requested type assignable to IQuickActionMetaData is read through
            // ReadQuickActionDefinition.
            if (typeof(IQuickActionMetaData).IsAssignableFrom(typeof(T)))
                container = ReadQuickActionDefinition(rawMeta);
            else
            {
                // Deserialized into the mapped class, not T, so a request made by interface gets
                // the concrete class; a result that is not IReadOnlyMetaData becomes null through
                // as.
                container = JsonObject.JsonToObject(typeInfo.Type, rawMeta.Definition) as IReadOnlyMetaData;
                // Only requests for table metadata get ObjectType, named relationships and
                // composite contracts filled in.
                if (typeof(ITableMetaData).IsAssignableFrom(typeof(T)))
                    ProcessTableMetadata(rawMeta, cachedInstances, container, session, outerConnection, isUpdateOp);
            }

            // CreatedBy is set only for types whose MetaTypeInfo reports the column, matching the
            // column DbDataStrategy reads.
            if (typeInfo.HasCreatedBy)
            {
                var createdByInfo = typeInfo.Type.GetProperty("CreatedBy", BindingFlags.Instance | BindingFlags.Public);
                createdByInfo.SetValue(container, rawMeta.CreatedBy, null);
            }

            // LastModified and ModifiedBy always come from the row's columns, so they win over any
            // values kept inside the JSON.
            var lastModifiedInfo = typeInfo.Type.GetProperty("LastModified", BindingFlags.Instance | BindingFlags.Public);
            lastModifiedInfo.SetValue(container, rawMeta.LastModified, null);

            var modifiedByInfo = typeInfo.Type.GetProperty("ModifiedBy", BindingFlags.Instance | BindingFlags.Public);
            modifiedByInfo.SetValue(container, rawMeta.ModifiedBy, null);

            if (typeInfo.HasRevision)
            {
                var revisionInfo = typeInfo.Type.GetProperty("Revision", BindingFlags.Instance | BindingFlags.Public);
                revisionInfo.SetValue(container, rawMeta.Revision, null);
            }

            // When the id in the JSON differs from the requested one, ignoring case, each id
            // property is set from the parts of the requested id and a column without a part gets
            // null; ids that differ only in case keep the JSON's values.
            if (!string.Equals(container.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                var determinedIds = Meta.GetId(id);
                for (var i = 0; i < typeInfo.IdFields.Length; i++)
                {
                    var propertyInfo = typeInfo.Type.GetProperty(typeInfo.IdFields[i], BindingFlags.Instance | BindingFlags.Public);
                    propertyInfo.SetValue(container, determinedIds != null && i < determinedIds.Length ? determinedIds[i] : null, null);
                }
            }

            // Rules get SanityCheck on every deserialization here, before processors or caches see
            // them.
            if (typeInfo.Type == typeof(RuleMetaData) && container is RuleMetaData)
            {
                var objMeta = container as RuleMetaData;
                objMeta.SanityCheck();
            }

            // The revision is read again for each deserialized item, from the compatibility
            // controller for the tenant's application id.
            container.TenantMetaRevision = MetaCompatibilityController.Instance.GetMetaRevision(session.ApplicationID());

            return (T)container;
        }

        /// <summary>
        /// Deserializes Quick Actions JSON definitions.
        /// </summary>
        /// <param name="data">Raw data from meta-def tables.</param>
        /// <returns>Deserialized quick action meta def.</returns>
        private static IReadOnlyMetaData ReadQuickActionDefinition(RawMetadata data)
        {
            // Always deserializes as QuickActionMetaData, whatever subtype was requested, and
            // returns null when the JSON yields no object.
            var metaDef = JsonSerializer.Instance.Deserialize<QuickActionMetaData>(data.Definition);

            if (metaDef == null)
                return null;

            // A CreatedDateTime with no kind goes through ToUniversalTime, which treats it as
            // local time and shifts it by the server's offset; values already marked Utc or Local
            // are left alone.
            if (metaDef.CreatedDateTime.HasValue && metaDef.CreatedDateTime.Value.Kind == DateTimeKind.Unspecified)
                metaDef.CreatedDateTime = metaDef.CreatedDateTime.Value.ToUniversalTime();

            return metaDef;
        }

        /// <summary>
        /// Completes table metadata after deserialization; anything that is not a TableMetaData is
        /// left as it is.
        /// </summary>
        private void ProcessTableMetadata(RawMetadata rawMeta, IEnumerable<IReadOnlyMetaData> cachedInstances,
            IReadOnlyMetaData metadata, ISessionContext session, IConnection outerConnection = null, bool isUpdateOp = false)
        {
            var tableMetadata = metadata as TableMetaData;
            if (tableMetadata == null)
                return;

            // Recomputed for every kind except SubTypeGroup and Composite, with this precedence: a
            // subtype name gives SubType, else a type selector field gives Group, else a non-empty
            // contract list gives CompositeBaseType, else Standard. A table with both a subtype
            // name and contracts therefore becomes SubType.
            if (tableMetadata.ObjectType != ObjectType.SubTypeGroup && tableMetadata.ObjectType != ObjectType.Composite)
            {
                // object type is currently computed only on runtime, based on the existence on associated fields
                // we could have done that in Data Designer but currently no one is depending on that, so in order to
                // make the data mapping consistent, we decided to do it in runtime
                if (!string.IsNullOrEmpty(tableMetadata.SubtypeName))
                    tableMetadata.ObjectType = ObjectType.SubType;
                else if (!string.IsNullOrEmpty(tableMetadata.TypeSelectorFieldRef))
                    tableMetadata.ObjectType = ObjectType.Group;
                else if (tableMetadata.CompositeContracts != null && tableMetadata.CompositeContracts.Count > 0)
                    tableMetadata.ObjectType = ObjectType.CompositeBaseType;
                else
                    tableMetadata.ObjectType = ObjectType.Standard;
            }

            // Named Relationships are only loaded when the caller is an update operation. This helps reducing the amount
            // of serialized bytes when the Table json is sent to the client, e.g. if you ask for a TypeType, only the attributes
            // here are transmitted, since this is the only relationship you need to describe a data table, all other named
            // relationships are meaningless. This is not the case in the Update operation since with named relationships
            // we deal primarily with the FieldTableRef. Patch operations for table are not really supported.
            if (isUpdateOp)
            {
                // A raw row that is not RawTableMetadata gives a null list, which
                // LoadNamedRelationships treats like an empty one.
                var tableMeta = rawMeta as RawTableMetadata;
                LoadNamedRelationships(tableMeta?.NamedRelationships, cachedInstances, tableMetadata, session, outerConnection);
            }

            // CompositeBaseType is only assigned when the contract list is non-empty, so the data
            // strategy always gets a list here; the database strategy replaces it with the
            // mappings whose view is this table, while the validator strategy keeps the list as
            // read.
            if (tableMetadata.ObjectType == ObjectType.CompositeBaseType && !isUpdateOp)
            {
                tableMetadata.CompositeContracts = GetDataStrategy(session).LoadTableCompositeContracts(tableMetadata.TableRef, tableMetadata.CompositeContracts, session, outerConnection);
            }

            // Guarantees callers a non-null contract list.
            if(tableMetadata.CompositeContracts == null)
                tableMetadata.CompositeContracts = new List<string>();
        }

        /// <summary>
        /// Fills tableMeta.Rel2: either all relationships of the table's refs are queried from the
        /// database, or, for a derived table with preloaded rows, they are built per base table
        /// from those rows and merged with the cached parent's. Rows from Load and LoadData always
        /// arrive with an empty or absent list, so they take the database branch and never touch
        /// cachedInstances.
        /// </summary>
        private void LoadNamedRelationships(List<RawNamedRelationshipMetadata> rawNamedRelationships, IEnumerable<IReadOnlyMetaData> cachedInstances, TableMetaData tableMeta, ISessionContext session, IConnection outerConnection = null)
        {
            var dataStrategy = GetDataStrategy(session);

            // If there is no cached instance, either in cache or validator cache, then we need to load all metadata from db
            // Note - We should not have loaded Rel2MetaData for table with object type None as here we just scanning objects in third table link by master.TableRef.
            // We don't know we will have those object as Rel2MetaData, Device, Role and other have it but DataCurrency doesn't. 
            // Below implementation is working fine currently and we are not sure it worth to optimize further. 
            if (rawNamedRelationships == null || !rawNamedRelationships.Any() 
                || !tableMeta.IsDerivedType())
            {
                tableMeta.Rel2 = dataStrategy.LoadNamedRelationships(tableMeta, session, outerConnection);
            }
            else
            {
                // Rel2 is rebuilt from scratch in the preloaded case.
                tableMeta.Rel2 = null;

                foreach (var baseRef in tableMeta.GetBaseTableRefs())
                {
                    // parentTable is null when the base table is not among the cached instances,
                    // and then only the table's own rows are used.
                    var parentTable = cachedInstances.OfType<ITableMetaData>().FirstOrDefault(t => t.TableRef == baseRef);

                    var relationships = dataStrategy.LoadNamedRelationships(rawNamedRelationships, tableMeta, parentTable, session);

                    // The first base's dictionary is used as is; later bases only add names not
                    // yet present, so on a name clash the earlier base wins.
                    if (tableMeta.Rel2 == null)
                        tableMeta.Rel2 = relationships;
                    else
                    {
                        foreach (var relationship in relationships.Keys.Where(k => !tableMeta.Rel2.ContainsKey(k)))
                            tableMeta.Rel2.Add(relationship, relationships[relationship]);
                    }
                }
            }
        }

        private MetaTypeInfo GetTypeInfo<T>()
        {
            return GetTypeInfo(typeof(T));
        }

        /// <summary>
        /// Looks up the exact type in the map; any type that is not a key throws
        /// MetadataRepositoryException naming it.
        /// </summary>
        private MetaTypeInfo GetTypeInfo(Type type)
        {
            MetaTypeInfo typeInfo;
            if (_metaTypesMapping.TryGetValue(type, out typeInfo))
                return typeInfo;

            throw new MetadataRepositoryException($"Metadata type '{type.Name}' was not found.");
        }

        /// <summary>
        /// Deletes the full and brief keys of each id for every supported language pack in one
        /// DeleteItem call. For 2 ids and 3 packs that is 6 full and 6 brief keys; for a
        /// LanguagePackIndependent type the pack does not change the key, so Union leaves 2 full
        /// and 2 brief keys.
        /// </summary>
        private void ClearItemCache(MetaTypeInfo typeInfo, ISessionContext session, params string[] ids)
        {
            var languagePacks = GetAllLanguagePacks(session).ToList();
            var keys = ids.SelectMany(id => languagePacks.Select(l => MakeKey(session, l, typeInfo.Type, id))).ToArray();

            // Invalidate the data read only cache as well
            keys = keys.Union(ids.SelectMany(id => languagePacks.Select(l => MakeKey(session, l, typeInfo.Type, id, BriefCacheKeySuffix)))).ToArray();

            GetCacheStrategy(session).DeleteItem(keys);
        }

        /// <summary>
        /// Deletes only the cached id list of the type, built with the default language pack as
        /// everywhere else.
        /// </summary>
        private void ClearIDsKey(Type type, ISessionContext session)
        {
            var key = MakeKey(session, session.DefaultLanguagePack(), type, IDsCacheKeySuffix);
            GetCacheStrategy(session).DeleteItem(key);
        }

        /// <summary>
        /// Clears the id list key and the item keys of the given ids. With no outer connection it
        /// clears at once. With one, it also clears on TransactionComplete, removing whatever was
        /// cached between the early clear and the end of the transaction; when ReduceCacheResetCall
        /// is true the early clear is skipped and only the later one runs.
        /// </summary>
        private void ClearMetaItemCacheKeys(string[] ids, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection)
        {
            // A missing setting gives false through Convert.ToBoolean, while text that is not a
            // boolean throws FormatException on every write.
            bool IsReduceCacheResetCall = Convert.ToBoolean(ConfigurationManager.AppSettings["ReduceCacheResetCall"]);

            if (outerConnection != null)
            {
                if(!IsReduceCacheResetCall)
                    ClearMetaItemCacheKeysInternal(ids, typeInfo, session, false, IsReduceCacheResetCall);
                // The handler captures the ids, type info and session, so it clears the same keys
                // later; one handler is added to the connection per call.
                outerConnection.TransactionComplete +=
                    () => ClearMetaItemCacheKeysInternal(ids, typeInfo, session, true, IsReduceCacheResetCall);
            }
            else
            {
                ClearMetaItemCacheKeysInternal(ids, typeInfo, session, true, IsReduceCacheResetCall);
            }
        }

        /// <summary>
        /// Both branches delete the same keys: full and brief keys of each id in every language
        /// pack, plus the id list key. With the flag they go in one DeleteItem call; without it
        /// ClearItemCache and ClearIDsKey make two.
        /// </summary>
        private void ClearMetaItemCacheKeysInternal(string[] ids, MetaTypeInfo typeInfo, ISessionContext session, bool notifyCache, bool IsReduceCacheResetCall)
        {
            if (IsReduceCacheResetCall)
            {
                var languagePacks = GetAllLanguagePacks(session).ToList();
                var keys = ids.SelectMany(id => languagePacks.Select(l => MakeKey(session, l, typeInfo.Type, id))).ToArray();
                // Invalidate the data read only cache as well
                keys = keys.Union(ids.SelectMany(id => languagePacks.Select(l => MakeKey(session, l, typeInfo.Type, id, BriefCacheKeySuffix)))).ToArray();

                var iDsKey = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);
                var deleteKeys = new List<string>();
                deleteKeys.AddRange(keys);
                deleteKeys.Add(iDsKey);

                GetCacheStrategy(session).DeleteItem(deleteKeys);
            }
            else
            {
                ClearItemCache(typeInfo, session, ids);
                ClearIDsKey(typeInfo.Type, session);
            }
        }

        /// <summary>
        /// Gets all language packs supported by the current instance.
        /// </summary>
        /// <returns>All language packs for instane.</returns>
        private static IEnumerable<string> GetAllLanguagePacks(ISessionContext sessionContext)
        {
            // Distinct ignores case, so packs differing only in case count once.
            return LocalizationCultureRetriever.GetSupportedCultures(sessionContext).Select(c => c.LanguagePack).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key joins the application id and the table with a colon, so tenant "T1" and table
        /// "X" give "T1:X"; types sharing a table share the lock.
        /// </summary>
        private object GetSyncObject(MetaTypeInfo metaTypeInfo, ISessionContext session)
        {
            return _tenantSyncObject.GetOrAdd(session.ApplicationID() + ":" + metaTypeInfo.Table, k => new object());
        }

        /// <summary>
        /// Validation contexts get the repository's single validator cache; every other session
        /// gets the caching strategy given at construction.
        /// </summary>
        private IMetaDataCachingStrategy GetCacheStrategy(ISessionContext sessionContext)
        {
            if (!ChangeLogger.IsValidationContext(sessionContext))
                return CachingStrategy;

            IMetaDataCachingStrategy customCachingStrategy = VirtualCachingStrategy;

            return customCachingStrategy;
        }

        /// <summary>
        /// Validation contexts get the validator data strategy, linked on every call to the
        /// validator cache; that cache is the same instance each time, so relinking keeps the same
        /// restore cache.
        /// </summary>
        private IMetaDataDataStrategy GetDataStrategy(ISessionContext sessionContext)
        {
            if (!ChangeLogger.IsValidationContext(sessionContext))
                return _dataStrategy;

            VirtualDataStrategy.SetVirtualCache(VirtualCachingStrategy);
            return VirtualDataStrategy;
        }

        // Unless noted otherwise, all the metadata inserted in the repository should never be null and should not allow db nulls.
        private class DbDataStrategy : IMetaDataDataStrategy
        {
            // identifies named relationship tables which have non-standard LastModified
            private static readonly HashSet<string> NonStandardLastModifiedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Bradalin_def_validation_lists", "Bradalin_def_searches" };

            /// <summary>
            /// Reads the single row of the id with its definition and system columns, returning
            /// null when none matches. Uses the outer connection when given, else opens one and
            /// closes it in finally.
            /// </summary>
            public virtual RawMetadata LoadData<T>(string id, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);
                try
                {
                    string lastModifiedFieldName;
                    string modifiedByFieldName;
                    using (Query metaDefinitionsQuery = CreateMetaDataQuery(typeInfo, localConnection, out lastModifiedFieldName, out modifiedByFieldName))
                    {
                        var hasRevision = typeInfo.HasRevision;

                        // Adds one equality per id column from the parts of the id.
                        SetWhereConditions(id, typeInfo, metaDefinitionsQuery);
                        
                        // Table rows come back as RawTableMetadata with an empty relationship
                        // list, which sends the relationship step of ReadMetaData to the database
                        // query.
                        if (typeof(ITableMetaData).IsAssignableFrom(typeInfo.Type))
                        {
                            return metaDefinitionsQuery.Select(
                                r => new RawTableMetadata
                                {
                                    Definition = r.tf["t.Definition"].FetchString(),
                                    Id = id, // tables are either group or standard, returning the received id should be enough here.
                                    LastModified = r.tf[lastModifiedFieldName].FetchDateTime(),
                                    ModifiedBy = r.tf[modifiedByFieldName].FetchString(),
                                    Revision = hasRevision ? r.tf["t.Revision"].FetchString() : null,
                                    CreatedBy = typeInfo.HasCreatedBy ? r.tf["t.CreatedBy"].FetchString() : null,
                                    NamedRelationships = new List<RawNamedRelationshipMetadata>()
                                }).FirstOrDefault(); // this is how we ensure that we have either zero or one definition loaded.
                        }
                        else
                        {
                            return metaDefinitionsQuery.Select(
                                r => new RawMetadata
                                {
                                    Definition = r.tf["t.Definition"].FetchString(),
                                    LastModified = r.tf[lastModifiedFieldName].FetchDateTime(),
                                    ModifiedBy = r.tf[modifiedByFieldName].FetchString(),
                                    Revision = hasRevision ? r.tf["t.Revision"].FetchString() : null,
                                    CreatedBy = typeInfo.HasCreatedBy ? r.tf["t.CreatedBy"].FetchString() : null
                                }).FirstOrDefault(); // this is how we ensure that we have either zero or one definition loaded. 
                        }
                    }
                }
                finally
                {
                    // Only a connection opened here is closed; an outer connection stays open for
                    // its owner.
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Adds the definition, last-modified and modified-by columns, plus CreatedBy and
            /// Revision when the type has them, to the base query. The out names carry the t.
            /// prefix because rows are read by qualified name.
            /// </summary>
            private static Query CreateMetaDataQuery(MetaTypeInfo typeInfo, IConnection connection, out string lastModifiedFieldName, out string modifiedByFieldName)
            {
                var table = typeInfo.Table;
                //alias is the word "t" for some historical naming reason. don't change it.
                var resultQuery = CreateMetaDataQuery(table, typeInfo.IdFields, connection);
                lastModifiedFieldName = "t." + GetLastModifiedFieldName(table);
                modifiedByFieldName = "t." + GetModifiedByFieldName(table);
                resultQuery.AddFields("t.Definition", lastModifiedFieldName, modifiedByFieldName);
                if (typeInfo.HasCreatedBy)
                {
                    resultQuery.AddFields("t.CreatedBy");
                }
                if (typeInfo.HasRevision)
                {
                    resultQuery.AddField("t.Revision");
                }
                return resultQuery;
            }

            /// <summary>
            /// Base query over one table aliased t, selecting the given columns with the alias and
            /// using the NoLock lock type.
            /// </summary>
            private static Query CreateMetaDataQuery(string table, IEnumerable<string> fields, IConnection connection)
            {
                var query = new Query { Connection = connection, Lock = QuerySyntax.LockType.NoLock };

                //alias is the word "t" for some historical naming reason. don't change it.
                query.AddTable(new QuerySyntax.Table(table, "t"));

                if (fields != null)
                    query.AddFields(fields.Select(f => "t." + f));

                return query;
            }

            /// <summary>
            /// Builds the named relationships of a table from the relationship rows touching any of
            /// its table refs: a stored definition is mirrored for its master table and used as is
            /// for its child table, keyed by the name seen from this table.
            /// </summary>
            public virtual Dictionary<string, Rel2MetaData> LoadNamedRelationships(ITableMetaData tableMeta, ISessionContext session, IConnection outerConnection = null)
            {
                var relationships = new Dictionary<string, Rel2MetaData>();
                var localConnection = outerConnection ?? new Connection(session);
                try
                {
                    // AllTableRefs can name several refs for one table, and rows touching any of
                    // them count.
                    var tableRefs = new HashSet<string>(tableMeta.AllTableRefs());

                    foreach (var rec in MetadataUtils.GetNamedRelationshipsQuery(tableRefs, localConnection))
                    {
                        var masterTableRef = rec.tf["MasterTableRef"].GetString();
                        var childTableRef = rec.tf["ChildTableRef"].GetString();
                        var namedRelationship = JsonObject.JsonToObject<Rel2MetaData>((string)rec.tf["Definition"]);

                        // On the master side the mirrored form is keyed by the stored ThereName;
                        // the check keeps the first row for a name, and a child-side entry with
                        // the same name, assigned below, overwrites it.
                        if (tableRefs.Contains(masterTableRef) && !relationships.ContainsKey(namedRelationship.ThereName))
                        {
                            var mirroredRelationship = MirrorRel2(childTableRef, namedRelationship);
                            relationships.Add(mirroredRelationship.HereName, mirroredRelationship);
                        }

                        // This weird indirect iteration makes sure that the relationships contained in the related side of the relationship
                        // are also "mirrored" to the greater extend possible as the ones which have this table as the master.
                        if (tableRefs.Contains(childTableRef))
                            relationships[namedRelationship.HereName] = namedRelationship;
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }

                return relationships;
            }

            /// <summary>
            /// Same rules as the database version but over rows already read; then, for a derived
            /// table, adds the cached parent table's relationships whose names are still absent.
            /// </summary>
            public virtual Dictionary<string, Rel2MetaData> LoadNamedRelationships(List<RawNamedRelationshipMetadata> list,
                ITableMetaData tableMeta, IReadOnlyMetaData cachedParentTable, ISessionContext session)
            {
                var relationships = new Dictionary<string, Rel2MetaData>();
                var tableRefs = new HashSet<string>(tableMeta.AllTableRefs());
                var parentTableMeta = cachedParentTable as ITableMetaData;

                // this logic has been duplicated from the method above just for the sake of performance, reducing the method stack size, and
                // maybe meaningful only when dealing with the time proposed by the derived/child TableType which could have many named relationships.
                foreach (var record in list)
                {
                    var namedRelationship = JsonObject.JsonToObject<Rel2MetaData>(record.Definition);

                    if (tableRefs.Contains(record.MasterTableRef) && !relationships.ContainsKey(namedRelationship.ThereName))
                    {
                        var mirroredRelationship = MirrorRel2(record.ChildTableRef, namedRelationship);
                        relationships[mirroredRelationship.HereName] = mirroredRelationship;
                    }

                    if (tableRefs.Contains(record.ChildTableRef))
                        relationships[namedRelationship.HereName] = namedRelationship;
                }

                // Without a cached parent holding relationships, or for a table that is not
                // derived, only the rows are used.
                if(parentTableMeta == null || parentTableMeta.Rel2 == null || !tableMeta.IsDerivedType())
                    return relationships;

                foreach (var relationship in parentTableMeta.Rel2.Where(r => !relationships.ContainsKey(r.Key)))
                {
                    // The JSON round trip gives the derived table its own copies, so changing them
                    // does not change the cached parent's objects.
                    relationships[relationship.Key] = JsonObject.JsonToObject<Rel2MetaData>(JsonObject.ObjectToJson(relationship.Value));
                }

                return relationships;
            }

            /// <summary>
            /// Returns the contract table refs of every composite mapping whose view is this table;
            /// the result comes only from the mappings.
            /// </summary>
            public virtual List<string> LoadTableCompositeContracts(string tableRef, IEnumerable<string> compositeContracts, ISessionContext session, IConnection outerConnection = null)
            {
                return CompositeContractController.GetCompositeContractMappings(session, outerConnection)
                    .Where(m => m.CompositeViewRef == tableRef).Select(m => m.ContractTableRef).ToList();
            }

            /// <summary>
            /// Reads only the id columns of the table, optionally filtered, and returns one id
            /// string per row.
            /// </summary>
            public virtual string[] LoadIDs<T>(MetaTypeInfo typeInfo, System.Linq.Expressions.Expression<Func<Record, bool>> @where, ISessionContext session, IConnection outerConnection = null)
                where T : class
            {
                var idFields = typeInfo.IdFields;

                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    var query = CreateMetaDataQuery(typeInfo.Table, typeInfo.IdFields, localConnection);
                    if(where != null) query.AddWhere(where);
                    var result = new List<string>();
                    foreach (var rec in query)
                    {
                        var ids = new string[idFields.Length];
                        for (var i = 0; i < idFields.Length; i++)
                        {
                            // We are converting the value to string as we will be compare the resulting query string with 
                            // templated content for Export of forms types.
                            ids[i] = rec.tf["t." + idFields[i]].GetDBValue().ToString();
                        }

                        // Meta.CreateId joins the parts in id-column order; other methods split
                        // these strings back with Meta.GetId.
                        result.Add(Meta.CreateId(ids));
                    }
                    return result.ToArray();
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Reads definitions with their system columns and keeps the wanted ids. For table
            /// metadata it converts each row to RawTableMetadata and attaches its named
            /// relationships, read for all tables in one further query.
            /// </summary>
            public IEnumerable<RawMetadata> LoadDefinitions<T>(MetaTypeInfo typeInfo,
                System.Linq.Expressions.Expression<Func<Record, bool>> where, string[] idsToRetrieve,
                ISessionContext session, IConnection outerConnection = null) where T : class
            {

                var result = new List<RawMetadata>();
                var localConnection = outerConnection ?? new Connection(session);
                // The in-memory id filter is used only when no SQL filter is given and ids are
                // passed; GetAll with 2100 ids on a single-column type, for example, reads every
                // row and keeps those 2100.
                var idsToRetrieveHash = (where == null && idsToRetrieve != null && idsToRetrieve.Any()) ? new HashSet<string>(idsToRetrieve) : null;

                try
                {
                    var idFields = typeInfo.IdFields;

                    string lastModifiedFieldName;
                    string modifiedByFieldName;
                    var hasRevision = typeInfo.HasRevision;

                    using (var getAllDefinitionsQuery = CreateMetaDataQuery(typeInfo, localConnection,
                        out lastModifiedFieldName, out modifiedByFieldName))
                    {
                        if (where != null)
                            getAllDefinitionsQuery.AddWhere(where);

                        foreach (var rec in getAllDefinitionsQuery)
                        {
                            var definition = rec.tf["t.Definition"].FetchString();
                            var modifiedBy = rec.tf[modifiedByFieldName].FetchString();

                            var meta = new RawMetadata
                            {
                                Definition = definition,
                                LastModified = rec.tf[lastModifiedFieldName].FetchDateTime(),
                                ModifiedBy = modifiedBy,
                                Revision = hasRevision ? rec.tf["t.Revision"].FetchString() : null,
                                CreatedBy = typeInfo.HasCreatedBy ? rec.tf["t.CreatedBy"].FetchString() : null
                            };

                            var ids = new string[idFields.Length];
                            for (var i = 0; i < idFields.Length; i++)
                                ids[i] = rec.tf["t." + idFields[i]].GetDBValue().ToString();

                            meta.Id = Meta.CreateId(ids);

                            // With a hash, rows whose id is not wanted are dropped; without one,
                            // every row the query returns is kept.
                            if (idsToRetrieveHash == null || idsToRetrieveHash.Contains(meta.Id))
                                result.Add(meta);
                        }

                        if (!typeof(ITableMetaData).IsAssignableFrom(typeInfo.Type))
                            return result;

                        // Refs whose relationships are needed: each loaded table plus, for
                        // subtypes, its group base.
                        var compositeRefs = new HashSet<string>();
                        for (int i = 0; i < result.Count; i++)
                        {
                            var tableDefinition = result[i];

                            compositeRefs.Add(tableDefinition.Id);
                            // A subtype ref such as "G#S" also needs the relationships of its
                            // group base "G#".
                            if (IsSubtypeRef(tableDefinition.Id))
                                compositeRefs.Add(GetGroupBaseTableRef(tableDefinition.Id));

                            // convert to RawTableMetadata
                            result[i] = new RawTableMetadata
                            {
                                Definition = tableDefinition.Definition,
                                Id = tableDefinition.Id,
                                LastModified = tableDefinition.LastModified,
                                ModifiedBy = tableDefinition.ModifiedBy,
                                Revision = tableDefinition.Revision,
                                CreatedBy = tableDefinition.CreatedBy,
                                NamedRelationships = new List<RawNamedRelationshipMetadata>()
                            };
                        }

                        // Reached with an empty set only when no rows were loaded.
                        if (!compositeRefs.Any())
                            return result;

                        var namedRelationshipQuery = MetadataUtils.GetNamedRelationshipsQuery(compositeRefs, localConnection);
                        var relationshipsPerTableRef = new Dictionary<string, List<RawNamedRelationshipMetadata>>();
                        // Each relationship row is filed under both its master and its child ref,
                        // so both tables get it and LoadNamedRelationships can later choose the
                        // mirrored or the plain form.
                        foreach (var rec in namedRelationshipQuery)
                        {
                            var rnr = new RawNamedRelationshipMetadata
                            {
                                MasterTableRef = (string)rec.tf["MasterTableRef"],
                                ChildTableRef = (string)rec.tf["ChildTableRef"],
                                Definition = (string)rec.tf["Definition"]
                            };

                            List<RawNamedRelationshipMetadata> relationshipsPerTable;
                            if (!relationshipsPerTableRef.TryGetValue(rnr.MasterTableRef, out relationshipsPerTable))
                                relationshipsPerTableRef[rnr.MasterTableRef] = relationshipsPerTable = new List<RawNamedRelationshipMetadata>();
                            relationshipsPerTable.Add(rnr);

                            List<RawNamedRelationshipMetadata> relationshipsPerChildTable;
                            if (!relationshipsPerTableRef.TryGetValue(rnr.ChildTableRef, out relationshipsPerChildTable))
                                relationshipsPerTableRef[rnr.ChildTableRef] = relationshipsPerChildTable = new List<RawNamedRelationshipMetadata>();
                            relationshipsPerChildTable.Add(rnr);
                        }

                        // Each table receives the rows filed under its own ref and, for a subtype,
                        // those under its group base.
                        foreach (var tableMeta in result.OfType<RawTableMetadata>())
                        {
                            var tableRef = tableMeta.Id;
                            
                            List<RawNamedRelationshipMetadata> table1Relationships;
                            if (relationshipsPerTableRef.TryGetValue(tableRef, out table1Relationships))
                                tableMeta.NamedRelationships.AddRange(table1Relationships);

                            List<RawNamedRelationshipMetadata> subType2Relationships;
                            if (IsSubtypeRef(tableRef) && relationshipsPerTableRef.TryGetValue(GetGroupBaseTableRef(tableRef), out subType2Relationships))
                                tableMeta.NamedRelationships.AddRange(subType2Relationships);

                        }

                        return result;
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Reads the id columns, every DBField-marked property and the two system columns,
            /// builds an instance of type for each row through AssignObjectFields, and sets
            /// LastModified and ModifiedBy by reflection.
            /// </summary>
            public virtual IEnumerable<T> LoadDataBrief<T>(string table, IEnumerable<string> idFields, Type type, System.Linq.Expressions.Expression<Func<Record, bool>> where, ISessionContext session, IConnection outerConnection = null) where T : class, IReadOnlyMetaDataBrief
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    var query = CreateMetaDataQuery(table, idFields, localConnection);
                    AddObjectFields(query, type);
                    // Fields from common fields of Meta Data.
                    var modifiedField = "t." + GetLastModifiedFieldName(table);
                    var modifiedByField = "t." + GetModifiedByFieldName(table);
                    query.AddField(modifiedField);
                    query.AddField(modifiedByField);
                    if (where != null)
                        query.AddWhere(where);

                    var resultList = new List<T>();
                    // type must have public LastModified and ModifiedBy properties; they are
                    // looked up once for all rows.
                    var lastModProp = type.GetProperty("LastModified", BindingFlags.Instance | BindingFlags.Public);
                    var modifiedByProp = type.GetProperty("ModifiedBy", BindingFlags.Instance | BindingFlags.Public);

                    foreach (var rec in query)
                    {
                        var metaDef = (T)AssignObjectFields(rec, type);
                        // A null LastModified column becomes DateTime.MinValue and a null
                        // ModifiedBy becomes an empty string, per GetValueFromRecord.
                        var value = GetValueFromRecord(rec, DBDataType.ChangeDate, modifiedField);
                        lastModProp.SetValue(metaDef, value, null);
                        value = GetValueFromRecord(rec, DBDataType.Text, modifiedByField);
                        modifiedByProp.SetValue(metaDef, value, null);
                        resultList.Add(metaDef);
                    }

                    return resultList;
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Deletes the row of the id in a transaction; for the tables' definition tables it
            /// also removes stored relationships and clears cache entries of related tables, then
            /// writes the change log and reverse index before committing.
            /// </summary>
            public virtual void Delete<T>(string id, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null, object oldMetadata = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    // The transaction covers the row, relationship, change-log and reverse-index
                    // writes and is committed only at the end, so an exception before that leaves
                    // it uncommitted.
                    var transaction = localConnection.StartTransaction();

                    var table = typeInfo.Table;
                    using (Delete deleteQuery = new Delete(table) { Connection = localConnection })
                    {
                        SetWhereConditions(id, typeInfo, deleteQuery);
                        // More than one deleted row throws before commit; zero deleted rows pass
                        // without error.
                        var recordsAffected = deleteQuery.Execute();
                        if (recordsAffected > 1)
                        {
                            throw new MetadataRepositoryException(
                                $"{recordsAffected} records were deleted from table '{typeInfo.Table}', where only one record deletion was expected for type '{typeInfo.Type}' and id '{id}'.");
                        }
                        // delete relationships if this is a table (kept under either name of the tables' table)
                        if (table.Equals("Bradalin_def_tables", StringComparison.OrdinalIgnoreCase) || table.Equals("Frs_def_tables", StringComparison.OrdinalIgnoreCase))
                        {
                            // Removes the stored relationships of the table, then clears cached
                            // entries of the tables at the other end of its old relationships,
                            // taken from oldMetadata.
                            MetaDataRelationshipSave.DeleteRel2(id, session, localConnection);
                            ResetRelatedTables(id, oldMetadata as ITableMetaData, session, localConnection);
                        }

                        // The change-log entry is written only when the type info asks for it.
                        if (typeInfo.ToLogChangeLog())
                            CommonChangeLogger.Instance.LogDelete(typeInfo.Type, id, null, session, null, localConnection, oldMetadata);

                        // Reverse index entries are removed inside the same transaction.
                        MetaDataReverseIndex.Delete(id, typeInfo, session, localConnection);
                        transaction.Commit();
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Inserts one row in a transaction: id columns, DBField-marked columns, definition and
            /// system columns, and Revision when the type has it, then saves named relationships,
            /// logs and indexes before committing. Anything other than exactly one inserted row
            /// throws.
            /// </summary>
            public virtual void Insert<T>(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, DateTime lastModified, ISessionContext session, IConnection outerConnection = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    var transaction = localConnection.StartTransaction();

                    var table = typeInfo.Table;

                    using (Insert insertQuery = new Insert(table) { Connection = localConnection })
                    {
                        var lastModFieldName = GetLastModifiedFieldName(table);

                        SetIdFields(metadata, typeInfo, insertQuery);
                        SetObjectFields(insertQuery, metadata, lastModFieldName);
                        string definition;
                        // Also sets the object's Revision from the serialized definition and
                        // returns that definition for the change log.
                        SetSystemFieldsAndUpdateRevision(insertQuery, metadata, lastModified, session.LoginID(), lastModFieldName,
                            GetModifiedByFieldName(table), out definition);
                        // Set after SetSystemFieldsAndUpdateRevision, so the column receives the
                        // newly computed revision.
                        if (typeInfo.HasRevision)
                            insertQuery.SetValue("Revision", metadata.Revision);

                        // Read before the insert runs.
                        var parentEntity = GetParentEntityNameForLogging(metadata, typeInfo);

                        var logChanges = typeInfo.ToLogChangeLog();
                        if (insertQuery.Execute() != 1)
                            throw new MetadataRepositoryException("Failed to insert a record.");
                        // With no old version passed, only the other ends of the new relationships
                        // get their cache cleared.
                        SaveNamedRelationships(metadata as TableMetaData, null, session, localConnection);

                        // LogInsert receives the logging flag instead of being skipped, whereas
                        // Delete checks the flag before calling LogDelete.
                        CommonChangeLogger.Instance.LogInsert(metadata, parentEntity, session, definition, localConnection, logChanges);
                        MetaDataReverseIndex.Insert(metadata, typeInfo, session, localConnection);
                        transaction.Commit();
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Like Insert but stores the object's own LastModified and ModifiedBy and does not
            /// save named relationships; the revision is still recomputed.
            /// </summary>
            public virtual void PatchInsert<T>(IReadOnlyMetaData meta, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    var transaction = localConnection.StartTransaction();

                    var table = typeInfo.Table;
                    using (Insert insertQuery = new Insert(table) { Connection = localConnection })
                    {
                        var lastModFieldName = GetLastModifiedFieldName(table);
                        SetIdFields(meta, typeInfo, insertQuery);
                        SetObjectFields(insertQuery, meta, lastModFieldName);
                        string definition;
                        PatchSetSystemFields(insertQuery, meta, meta.LastModified, meta.ModifiedBy, lastModFieldName,
                            GetModifiedByFieldName(table), out definition);
                        if (typeInfo.HasRevision)
                            insertQuery.SetValue("Revision", meta.Revision);

                        var parentEntity = GetParentEntityNameForLogging(meta, typeInfo);

                        var logChanges = typeInfo.ToLogChangeLog();
                        if (insertQuery.Execute() != 1)
                            throw new MetadataRepositoryException("Failed to insert a patch record.");

                        CommonChangeLogger.Instance.LogInsert(meta, parentEntity, session, definition, localConnection, logChanges);

                        MetaDataReverseIndex.Insert(meta, typeInfo, session, localConnection);
                        transaction.Commit();
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Updates the row of the id in a transaction, with a LastModified check for changes
            /// coming from the admin UI, then saves named relationships, logs and indexes before
            /// committing.
            /// </summary>
            public virtual void Update<T>(IReadOnlyMetaData meta, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, DateTime newLastModified, ISessionContext session, IConnection outerConnection = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    var transaction = localConnection.StartTransaction();

                    var table = typeInfo.Table;
                    using (Update updateQuery = new Update(table) { Connection = localConnection })
                    {
                        var lastModFieldName = GetLastModifiedFieldName(table);
                        // Matches the row by its id columns.
                        SetWhereConditions(meta, typeInfo, updateQuery);
                        SetObjectFields(updateQuery, meta, lastModFieldName);
                        var contextData = ChangeLogger.GetSourceInfoFromSessionContext(session);

                        // Applied only when the incoming LastModified is later than
                        // SqlServerBaseDateTicks, so an object with a default or unset time skips
                        // the check, and only for the admin UI source. The row must then have the
                        // same LastModified to the second, else no row is updated and the
                        // exception below is thrown.
                        if (meta.LastModified.Ticks > SqlServerBaseDateTicks && contextData.Source == ChangeLogger.AdminUi)
                        {
                            // This dance is being done to work around the DATETIME data type on Microsoft SQL Server which approximates the
                            // milliseconds to .000, .003 or .007 while C# rounds them up to .001 .004 .008 .009. The solution is
                            // to throw away any millisecond detail from the resolution of LastModified date to avoid false possitives
                            // about tMetadata being stale or being dirty. I can't stress enough the reason why the source is AdminUI here,
                            // Because it is the only source of tMetadata objects that are de deserialized from JSON and subject to data corruption.
                            // Other sources most likely reuse instances so the precision of LastModified is kept by the CLR.
                            // See the documentation of the SQL Server DATETIME type for the details.

                            DateTime valueLastModified = meta.LastModified.AddMilliseconds(-meta.LastModified.Millisecond);

                            // Both sides drop their milliseconds before comparing: a stored
                            // 10:00:00.997 and an incoming 10:00:00.996 both become 10:00:00, so
                            // the row matches; a row saved since at 10:00:05.123 does not, and the
                            // update touches no row.
                            updateQuery.AddWhere(r => (DateTime)SQLFunctions.DateAdd(r.tf[lastModFieldName], DatePart.MilliSecond, -(int)SQLFunctions.DatePart(r.tf[lastModFieldName], DatePart.MilliSecond)) == valueLastModified);
                        }

                        string definition;
                        // newLastModified is stored in the last-modified column; the object's own
                        // LastModified is left for the caller to set.
                        SetSystemFieldsAndUpdateRevision(updateQuery, meta, newLastModified: newLastModified, modifiedBy: session.LoginID(),
                            lastModifiedFieldName: lastModFieldName, modifiedByFieldName: GetModifiedByFieldName(table), definition: out definition);

                        if (typeInfo.HasRevision)
                            updateQuery.SetValue("Revision", meta.Revision);

                        // Zero updated rows means the id is gone or the LastModified check failed.
                        if (updateQuery.Execute() != 1)
                            throw new MetadataRepositoryException($"Metadata {typeInfo.Type} update failed for id '{string.Join(", ", Meta.GetId(meta.Id))}'. The record may have been deleted or changed in another session.");
                        // The old version lets tables that lost a relationship also get their
                        // cache cleared.
                        SaveNamedRelationships(meta as TableMetaData, oldMetadata as ITableMetaData, session, localConnection);

                        CommonChangeLogger.Instance.LogUpdate(typeInfo, meta, oldMetadata, definition, session, localConnection);
                        MetaDataReverseIndex.Update(meta, typeInfo, session, localConnection);

                        transaction.Commit();
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Like Update but without the LastModified check, storing the current UTC time and not
            /// saving named relationships; the transaction is disposed by using.
            /// </summary>
            public virtual void PatchUpdate<T>(IReadOnlyMetaData meta, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null) where T : class
            {
                var localConnection = outerConnection ?? new Connection(session);

                try
                {
                    using (var transaction = localConnection.StartTransaction())
                    {
                        var table = typeInfo.Table;
                        using (Update updateQuery = new Update(table) { Connection = localConnection })
                        {
                            var lastModFieldName = GetLastModifiedFieldName(table);
                            SetWhereConditions(meta, typeInfo, updateQuery);
                            SetObjectFields(updateQuery, meta, lastModFieldName);
                            string definition;
                            // DateTime.UtcNow goes in unrounded, so the stored DATETIME may differ
                            // slightly from this time.
                            PatchSetSystemFields(updateQuery, meta, DateTime.UtcNow, session.LoginID(), lastModFieldName,
                                GetModifiedByFieldName(table), out definition);

                            if (typeInfo.HasRevision)
                                updateQuery.SetValue("Revision", meta.Revision);

                            if (updateQuery.Execute() != 1)
                                throw new MetadataRepositoryException(
                                    $"Metadata {typeInfo.Type} patch failed for id '{string.Join(", ", Meta.GetId(meta.Id))}'. The record may have been deleted in another session.");

                            CommonChangeLogger.Instance.LogUpdate(typeInfo, meta, oldMetadata, definition, session, localConnection);
                            MetaDataReverseIndex.Update(meta, typeInfo, session, localConnection);
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    if (outerConnection == null)
                    {
                        localConnection.Close();
                        localConnection.Dispose();
                    }
                }
            }

            /// <summary>
            /// Serializes the object to JSON first and then sets its Revision from
            /// MetadataUtils.ComputeRevision of that JSON, so any revision inside the stored JSON
            /// is the value from before this call. For an int Revision the first seven hex digits
            /// are parsed, so the value lies between 0 and 268435455; digits 1a2b3c4 give 27440068.
            /// </summary>
            private static void SetSystemFieldsAndUpdateRevision(
                InsertUpdate command,
                IReadOnlyMetaData meta,
                DateTime newLastModified,
                string modifiedBy,
                string lastModifiedFieldName,
                string modifiedByFieldName,
                out string definition)
            {
                definition = JsonObject.ObjectToJson(meta);
                var revision = meta.GetType().GetProperty("Revision", BindingFlags.Instance | BindingFlags.Public);
                revision.SetValue(meta, revision.PropertyType == typeof(int) ? (object)Convert.ToInt32(MetadataUtils.ComputeRevision(definition).Substring(0, 7), 16) : MetadataUtils.ComputeRevision(definition), null);
                command.SetValue("Definition", definition);
                command.SetValue(lastModifiedFieldName, newLastModified);
                command.SetValue(modifiedByFieldName, modifiedBy);
            }

            /// <summary>
            /// Same steps as SetSystemFieldsAndUpdateRevision, including recomputing the revision,
            /// with the time and user the patch writes pass in.
            /// </summary>
            private static void PatchSetSystemFields(
                InsertUpdate command,
                IReadOnlyMetaData meta,
                DateTime lastModified,
                string modifiedBy,
                string lastModifiedFieldName,
                string modifiedByFieldName,
                out string definition)
            {
                definition = JsonObject.ObjectToJson(meta);
                var revision = meta.GetType().GetProperty("Revision", BindingFlags.Instance | BindingFlags.Public);
                revision.SetValue(meta, revision.PropertyType == typeof(int) ? (object)Convert.ToInt32(MetadataUtils.ComputeRevision(definition).Substring(0, 7), 16) : MetadataUtils.ComputeRevision(definition), null);
                command.SetValue("Definition", definition);
                command.SetValue(lastModifiedFieldName, lastModified);
                command.SetValue(modifiedByFieldName, modifiedBy);
            }

            /// <summary>
            /// Adds a t.-qualified column for every public property with DBFieldAttribute, named by
            /// its DBName or, when that is null, by the property name.
            /// </summary>
            private static void AddObjectFields(QuerySyntax query, IReflect type)
            {
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    var dbInfo = (DBFieldAttribute)property.GetCustomAttributes(typeof(DBFieldAttribute), false).FirstOrDefault();
                    if (dbInfo == null)
                        continue;

                    query.AddField(string.Format("t.{0}", dbInfo.DBName ?? property.Name));
                }
            }

            /// <summary>
            /// Maps DBNull by the declared type: text and binary types give an empty string, date
            /// types give DateTime.MinValue, all others give null; non-null values come back
            /// unchanged.
            /// </summary>
            private static object GetValueFromRecord(Record rec, DBDataType type, string name)
            {
                var val = rec.tf[name].GetDBValue();

                if (val is DBNull)
                {
                    switch (type)
                    {
                        case DBDataType.Char:
                        case DBDataType.VarChar:
                        case DBDataType.Text:
                        case DBDataType.Image:
                        case DBDataType.NChar:
                        case DBDataType.NText:
                            val = string.Empty;
                            break;
                        case DBDataType.DateTime:
                        case DBDataType.ChangeDate:
                        case DBDataType.ChangeTime:
                            val = DateTime.MinValue;
                            break;
                        default:
                            val = null;
                            break;
                    }
                }

                return val;
            }

            /// <summary>
            /// Creates an instance of type through its parameterless constructor and fills every
            /// DBField-marked property from its t.-qualified column.
            /// </summary>
            private static IReadOnlyMetaDataBrief AssignObjectFields(Record rec, Type type)
            {
                object tmd = Activator.CreateInstance(type);

                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    var dbInfo = (DBFieldAttribute)property.GetCustomAttributes(typeof(DBFieldAttribute), false).FirstOrDefault();
                    if (dbInfo == null)
                        continue;

                    // A property without a declared data type gets the enum's default value, which
                    // decides how GetValueFromRecord maps a null.
                    DBDataType type1 = dbInfo.DataTypeOrNull.GetValueOrDefault();
                    var value = GetValueFromRecord(rec, type1, string.Format("t.{0}", dbInfo.DBName ?? property.Name));

                    // NVarChar values for string properties go through ToString, Image values for
                    // List<string> properties are parsed as JSON, and everything else is set as
                    // read, so a type mismatch makes SetValue throw.
                    if (value != null && type1 == DBDataType.NVarChar && property.PropertyType == typeof(string))
                        property.SetValue(tmd, value.ToString(), null);
                    else if (value != null && type1 == DBDataType.Image && property.PropertyType == typeof(List<string>))
                        property.SetValue(tmd, JsonSerializer.Instance.Deserialize<List<string>>(value.ToString()));
                    else
                        property.SetValue(tmd, value, null);
                }

                return (IReadOnlyMetaDataBrief)tmd;
            }

            /// <summary>
            /// Writes every DBField-marked property that is neither an id nor the last-modified
            /// column, using DBName when set; SetIdFields writes the id columns and the
            /// system-field methods write the last-modified column.
            /// </summary>
            private static void SetObjectFields(InsertUpdate command, object meta, string lastModFieldName)
            {
                // set all the fields except the ID fields
                foreach (var property in meta.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(
                    p => p.GetCustomAttributes(typeof(IdAttribute), false).Length == 0))
                {
                    var dbInfo = (DBFieldAttribute)property.GetCustomAttributes(typeof(DBFieldAttribute), false).FirstOrDefault();
                    if (dbInfo == null)
                        continue;

                    var fieldName = string.IsNullOrEmpty(dbInfo.DBName) ? property.Name : dbInfo.DBName;

                    // The comparison is exact, so a DBName must match the last-modified column's
                    // case to be skipped.
                    if (fieldName == lastModFieldName)
                        continue;

                    var value = property.GetValue(meta, null);
                    // List values are stored as JSON text.
                    if (value is IList) value = JsonObject.ListToJson((IList) value);

                    command.SetValue(fieldName, value);
                }
            }

            /// <summary>
            /// Adds one equality per id column from the parts of the object's id; a column without
            /// a part is compared with null.
            /// </summary>
            private static void SetWhereConditions(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, Update command)
            {
                var idFields = typeInfo.IdFields;
                var ids = Meta.GetId(metadata.Id);
                for (var i = 0; i < idFields.Length; i++)
                {
                    var field = idFields[i];
                    var fieldValue = ids != null && i < ids.Length ? ids[i] : null;
                    // field and fieldValue are loop-body locals, so each condition captures its
                    // own column and value.
                    command.AddWhere(r => r.tf[field] == fieldValue);
                }
            }

            /// <summary>
            /// Same as the Update version, built from an id string.
            /// </summary>
            private static void SetWhereConditions(string id, MetaTypeInfo typeInfo, Delete command)
            {
                var idFields = typeInfo.IdFields;
                var ids = Meta.GetId(id);
                for (var i = 0; i < idFields.Length; i++)
                {
                    var field = idFields[i];
                    var fieldValue = ids != null && i < ids.Length ? ids[i] : null;
                    command.AddWhere(r => r.tf[field] == fieldValue);
                }
            }

            /// <summary>
            /// Same again for a select, with column names qualified by t.
            /// </summary>
            private static void SetWhereConditions(string id, MetaTypeInfo typeInfo, Query q)
            {
                var idFields = typeInfo.IdFields;
                var ids = Meta.GetId(id);
                for (var i = 0; i < idFields.Length; i++)
                {
                    var field = idFields[i];
                    var fieldValue = ids != null && i < ids.Length ? ids[i] : null;
                    //MsSQL need the table alias to specify which field belongs to which table.
                    q.AddWhere(r => r.tf["t." + field] == fieldValue);
                }
            }

            /// <summary>
            /// Writes each id column from the parts of the object's id, or null for a column
            /// without a part.
            /// </summary>
            private static void SetIdFields(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, InsertUpdate command)
            {
                var idFields = typeInfo.IdFields;
                var ids = Meta.GetId(metadata.Id);
                for (var i = 0; i < idFields.Length; i++)
                {
                    command.SetValue(idFields[i], ids != null && i < ids.Length ? ids[i] : null);
                }
            }

            /// <summary>
            /// The two tables in NonStandardLastModifiedTypes use LastModDateTime; all others use
            /// LastModified. The set ignores case.
            /// </summary>
            private static string GetLastModifiedFieldName(string table)
            {
                return NonStandardLastModifiedTypes.Contains(table) ? "LastModDateTime" : "LastModified";
            }

            /// <summary>
            /// Same choice for the modified-by column: LastModBy or ModifiedBy.
            /// </summary>
            private static string GetModifiedByFieldName(string table)
            {
                return NonStandardLastModifiedTypes.Contains(table) ? "LastModBy" : "ModifiedBy";
            }

            // a table's own named relationships (Rel2) are kept in Bradalin_def_relationships, whence LoadNamedRelationships reads
            // them back (for this table and the tables at their other ends) and Delete removes them with the table; a table that
            // carries no Rel2 (a writable Get reads none) keeps the ones stored
            private static void SaveNamedRelationships(TableMetaData tableMeta, ITableMetaData oldTableMeta, ISessionContext session, IConnection connection)
            {
                // Nothing is written unless the table carries relationships.
                if (tableMeta?.Rel2 == null || tableMeta.Rel2.Count == 0)
                    return;
                // Only relationships selected by MetadataUtils.GetLocalRelationships are stored.
                var own = MetadataUtils.GetLocalRelationships(tableMeta, session);
                // When none are selected the stored ones are deleted; otherwise the stored copy
                // carries just the table ref and the selected relationships.
                if (own.Count == 0)
                    MetaDataRelationshipSave.DeleteRel2(tableMeta.TableRef, session, connection);
                else
                    MetaDataRelationshipSave.PatchInsertRel2(new TableMetaData { TableRef = tableMeta.TableRef, Rel2 = own }, session, connection);
                // Tables at the other end of both the new and the old relationships get their
                // cached entries cleared.
                ResetRelatedTables(tableMeta.TableRef, oldTableMeta, session, connection, own.Values.Select(r => r.TableRefThere));
            }

            /// <summary>
            /// Merges the given refs with the other ends of the old version's relationships, drops
            /// the table's own ref and duplicates, and resets those tables' cache items through
            /// Meta.Readonly.ResetCacheItems with the open connection. New ends [B, C], old ends
            /// [C, D] and own ref A give [B, C, D].
            /// </summary>
            private static void ResetRelatedTables(string tableRef, ITableMetaData oldTableMeta, ISessionContext session, IConnection connection, IEnumerable<string> others = null)
            {
                others = (others ?? Enumerable.Empty<string>()).Concat(oldTableMeta?.Rel2?.Values.Select(r => r.TableRefThere) ?? Enumerable.Empty<string>());
                Meta.Readonly.ResetCacheItems(typeof(TableMetaData), session, others.Where(t => t != tableRef).Distinct().ToArray(), connection);
            }

            /// <summary>
            /// Tick count of the SQL Server base date named by this constant, used by Update to
            /// tell a set LastModified from an unset one.
            /// </summary>
            private const long SqlServerBaseDateTicks = 552877920000000000L;

            // This rel2 relationship is being mirrored
            private static Rel2MetaData MirrorRel2(string tableRefHere, Rel2MetaData rel)
            {
                // Builds the relationship as seen from the other table: names, cardinalities and
                // required flags swap, MasterHere flips, TableRefThere becomes the given table,
                // and field references in join, update and include lists are mirrored with
                // MirrorFieldRef.
                var result = new Rel2MetaData
                {
                    HereName = rel.ThereName,
                    ThereName = rel.HereName,
                    MasterHere = !rel.MasterHere,
                    TableRefThere = tableRefHere,
                    DesignerName = rel.DesignerName,
                    System = rel.System,
                    Binding = rel.Binding,
                    R148RelTag = rel.R148RelTag,
                    HereCardinality = rel.ThereCardinality,
                    ThereCardinality = rel.HereCardinality,
                    HereRequired = rel.ThereRequired,
                    ThereRequired = rel.HereRequired,
                    JoinCondition = rel.JoinCondition,
                    LinkTable = rel.LinkTable,
                    UpdateFields = rel.UpdateFields,
                    IncludeObjectsFromFields = rel.IncludeObjectsFromFields
                };

                // Join field references are mirrored only when the condition has a field list.
                if (result.JoinCondition != null && result.JoinCondition.Condition != null && result.JoinCondition.Condition.FieldRefs != null)
                    result.JoinCondition.Condition.FieldRefs = result.JoinCondition.Condition.FieldRefs.Select(MirrorFieldRef).ToList();

                // Update-field pairs are rebuilt as new objects with both sides mirrored and the
                // other settings copied.
                if (result.UpdateFields != null)
                    result.UpdateFields = result.UpdateFields.Select(u => new RelationshipUpdateFields
                    {
                        LeftField = MirrorFieldRef(u.LeftField),
                        RightField = MirrorFieldRef(u.RightField),
                        RightValue = u.RightValue,
                        PushValueOnlyWhenTargetEmpty = u.PushValueOnlyWhenTargetEmpty,
                        PreserveUserEdits = u.PreserveUserEdits
                    }).ToList();

                // Include entries are rebuilt as new objects holding the mirrored Field.
                if (result.IncludeObjectsFromFields != null)
                    result.IncludeObjectsFromFields = result.IncludeObjectsFromFields.Select(i => new IncludeObjectsFromField
                    {
                        Field = MirrorFieldRef(i.Field)
                    }).ToList();

                return result;
            }

            /// <summary>
            /// Toggles the "(other)" prefix: "(other)Status" becomes "Status" and "Status" becomes
            /// "(other)Status", while null or empty stays as it is. Mirroring twice gives the input
            /// back.
            /// </summary>
            private static string MirrorFieldRef(string f)
            {
                if (string.IsNullOrEmpty(f))
                    return f;

                if (f.StartsWith("(other)"))
                    return f.Substring("(other)".Length);

                return "(other)" + f;
            }

            /// <summary>
            /// True when the ref contains '#' with at least one character after it: "G#S" is a
            /// subtype ref, while "G#", "G" and null are not.
            /// </summary>
            private static bool IsSubtypeRef(string tableRef)
            {
                var hashIndex = tableRef?.IndexOf('#') ?? -1;
                return  hashIndex >= 0 && hashIndex < tableRef.Length - 1;
            }

            /// <summary>
            /// Keeps the part before the '#' and adds '#' back, so "G#S" gives "G#"; a ref with no
            /// '#' or with more than one throws.
            /// </summary>
            private static string GetGroupBaseTableRef(string tableRef)
            {
                var splittedRefs = tableRef.Split('#');
                if (splittedRefs.Length != 2)
                    throw new MetadataRepositoryException("Invalid group sub-type TableRef: " + tableRef);
                return splittedRefs[0] + '#';
            }

            /// <summary>
            /// Returns the value of the type's parent reference property as a string, or null when
            /// the type has none, the property is not found, or its value is not a string.
            /// </summary>
            private static string GetParentEntityNameForLogging(IReadOnlyMetaData value, MetaTypeInfo typeInfo)
            {
                if (!String.IsNullOrEmpty(typeInfo.ParentReferenceField))
                {
                    PropertyInfo prop = value.GetType().GetProperty(typeInfo.ParentReferenceField);
                    if (prop != null)
                    {
                        return prop.GetValue(value, null) as string;
                    }
                }
                return null;
            }

        }

        private partial class WebCachingStrategy : IMetaDataCachingStrategy
        {
            /// <summary>
            /// One logger shared by all instances.
            /// </summary>
            private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();
            /// <summary>
            /// Default configuration used for every insert.
            /// </summary>
            private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration();

            /// <summary>
            /// Read-through: returns the cached value, or on a miss runs createItem and stores a
            /// non-null result; null results are not stored, so they are recomputed on the next
            /// call.
            /// </summary>
            public T GetItem<T>(string key, Func<T> createItem, object syncObject, ISessionContext sessionContext) where T : class
            {
                T result = HeatCacheController.Cache.GetValue<T>(key);

                if (result == null)
                {
                    result = createItem();
                    if (result != null)
                    {
                        HeatCacheController.Cache.Insert(key, result, _cacheConfig);
                    }
                }

                return result;
            }

            /// <summary>
            /// Converts the string key back to a cache key object before deleting.
            /// </summary>
            public void DeleteItem(string key)
            {
                HeatCacheController.Cache.Delete(new HeatCacheKey(key));
            }

            /// <summary>
            /// All keys go to the cache in one delete call.
            /// </summary>
            public void DeleteItem(IEnumerable<string> keys)
            {
                var cacheKeys = new List<HeatCacheKey>();
                foreach (var key in keys)
                {
                    cacheKeys.Add(new HeatCacheKey(key));
                }
                HeatCacheController.Cache.Delete(cacheKeys);
            }

            /// <summary>
            /// Same single delete call for a params array.
            /// </summary>
            public void DeleteItem(params string[] keys)
            {
                var cacheKeys = new List<HeatCacheKey>();
                foreach (var key in keys)
                {
                    cacheKeys.Add(new HeatCacheKey(key));
                }
                HeatCacheController.Cache.Delete(cacheKeys);
            }

            /// <summary>
            /// No kind clears anything; UpdateAll only logs a warning asking for explicit keys.
            /// </summary>
            public void Clear(string tenantId, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind)
            {
                switch (cacheUpdateKind)
                {
                    case CacheUpdateKind.Add:
                        return;
                    case CacheUpdateKind.Update:
                        return;
                    case CacheUpdateKind.Remove:
                        return;
                    case CacheUpdateKind.UpdateAll:
                        _logger.LogWarn("Explicitly define the cache key to delete");
                        return;
                }
            }

            /// <summary>
            /// Checks presence without reading the value.
            /// </summary>
            public bool IsInCache(string key)
            {
                return HeatCacheController.Cache.Contains(new HeatCacheKey(key));
            }

            /// <summary>
            /// Returns true only for a non-null value.
            /// </summary>
            public bool TryGetItem<T>(string key, out T result) where T : class
            {
                result = HeatCacheController.Cache.GetValue<T>(key);
                return result != null;
            }
        }

        private class InternalServicesCachingStrategy : IMetaDataCachingStrategy
        {
            private readonly ICacheConfiguration _internalServiceCacheConfig;

            public InternalServicesCachingStrategy(int cacheExpirationInMinutes)
            {
                // The given minutes become the absolute expiration used for every insert.
                _internalServiceCacheConfig = new DefaultCacheConfiguration(TimeSpan.FromMinutes(cacheExpirationInMinutes), false);
            }

            /// <summary>
            /// Same read-through as WebCachingStrategy, using the expiring configuration.
            /// </summary>
            public T GetItem<T>(string key, Func<T> createItem, object syncObject, ISessionContext sessionContext) where T : class
            {
                T result = HeatCacheController.Cache.GetValue<T>(key);

                if (result == null)
                {
                    result = createItem();
                    if (result != null)
                    {
                        HeatCacheController.Cache.Insert(key, result, _internalServiceCacheConfig);
                    }
                }

                return result;
            }

            public void DeleteItem(string key)
            {
                HeatCacheController.Cache.Delete(new HeatCacheKey(key));
            }

            /// <summary>
            /// Keys are deleted with one cache call each.
            /// </summary>
            public void DeleteItem(IEnumerable<string> keys)
            {
                foreach (var key in keys)
                {
                    HeatCacheController.Cache.Delete(new HeatCacheKey(key));
                }
            }

            public void DeleteItem(params string[] keys)
            {
                foreach (var key in keys)
                {
                    HeatCacheController.Cache.Delete(new HeatCacheKey(key));
                }
            }

            /// <summary>
            /// Clear and ClearList do nothing for this strategy.
            /// </summary>
            public void Clear(string tenantId, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind)
            {
            }

            public void ClearList(string tenantId, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind)
            {
            }

            public bool IsInCache(string key)
            {
                return HeatCacheController.Cache.Contains(new HeatCacheKey(key));
            }

            public bool TryGetItem<T>(string key, out T result) where T : class
            {
                result = HeatCacheController.Cache.GetValue<T>(key);
                return result != null;
            }
        }

        // This strategy is the actual decorator of the DbDataStrategy provided to the MetaDataRepository and is meant to simulate Database state
        // during the function of Dependendency Validation or the execution of the MDU process. The objective of this class is to feed the business
        // logic components with information about the state of the database for all tenants as well as retrieve a set of metadata items with their
        // values according to the value they were before changes were applied. 
        private class ValidatorVirtualDataStrategy : DbDataStrategy
        {
            /// <summary>
            /// Restore cache of the linked validator cache, where the first value seen for each key
            /// during validation is kept.
            /// </summary>
            private ValidatorRestoreCachingStrategy _restoreCache;
            private ValidatorVirtualCachingStrategy _virtualCache;

            /// <summary>
            /// Links the validator cache and takes its restore cache; passing null unlinks both.
            /// </summary>
            public void SetVirtualCache(ValidatorVirtualCachingStrategy validatorCachingStrategy)
            {
                _virtualCache = validatorCachingStrategy;
                _restoreCache = _virtualCache != null ? _virtualCache.RestoreCache() : null;
            }
            /// <summary>
            /// Keeps the contract list read from the definition instead of querying mappings.
            /// </summary>
            public override List<string> LoadTableCompositeContracts(string tableRef,
                IEnumerable<string> compositeContracts, ISessionContext session, IConnection outerConnection = null)
            {
                return compositeContracts.ToList();
            }

            /// <summary>
            /// When the validator cache holds the item, returns it re-serialized as a raw row, so
            /// pending changes are read back; otherwise reads the database. The key uses the
            /// default language pack, and CreatedBy is filled from ModifiedBy.
            /// </summary>
            public override RawMetadata LoadData<T>(string id, MetaTypeInfo typeInfo, ISessionContext session,
                IConnection outerConnection = null)
            {
                var key = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, id);

                if (_virtualCache != null && _virtualCache.IsInCache(key))
                {
                    T mdef;
                    _virtualCache.TryGetItem(key, out mdef);
                    var data = mdef as IReadOnlyMetaData;
                    return new RawMetadata()
                    {
                        Definition = JsonObject.ObjectToJson(data),
                        LastModified = data.LastModified,
                        ModifiedBy = data.ModifiedBy,
                        Revision = data.Revision.ToString(),
                        CreatedBy = data.ModifiedBy
                    };
                }
                return base.LoadData<T>(id, typeInfo, session, outerConnection);
            }

            public override IEnumerable<T> LoadDataBrief<T>(string table, IEnumerable<string> idFields, Type type,
                System.Linq.Expressions.Expression<Func<Record, bool>> @where, ISessionContext session,
                IConnection outerConnection = null)
            {
                // The database is asked first; when it finds nothing and a filter is given,
                // matching search items from the validator cache are returned.
                var metaData = base.LoadDataBrief<T>(table, idFields, type, where, session, outerConnection);
                if (metaData.Any()) return metaData;

                return !metaData.Any() && where != null ? LoadCachedObjects<T>(type, where) : metaData;
            }

            /// <summary>
            /// When the validator cache holds the type's id list, filters it in memory with the
            /// conditions taken from the expression; otherwise queries the database and, when that
            /// finds nothing under a filter, falls back to cached search items.
            /// </summary>
            public override string[] LoadIDs<T>(MetaTypeInfo typeInfo, System.Linq.Expressions.Expression<Func<Record, bool>> @where,
                ISessionContext session, IConnection outerConnection = null)
            {
                var key = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);

                if (_virtualCache != null && _virtualCache.IsInCache(key))
                {
                    string[] mdefs;
                    _virtualCache.TryGetItem(key, out mdefs);

                    if (@where != null)
                    {
                        // The expression is flattened into conditions, each with a field,
                        // operator, value and the conjunction joining it to the next one.
                        var filterExpressions = ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(@where);
                        var filterCriteria = mdefs.ToArray();
                        var flag = false;
                        var result = mdefs.ToArray();

                        // Each condition filters filterCriteria; with flag set its matches are
                        // appended to result, otherwise they replace it. After And, AndAlso or
                        // Lambda the next condition narrows the current result; after Or or OrElse
                        // it runs on the full list again and appends. For ids [A#, B#, C#] with
                        // TableRef Equal A# OrElse TableRef Equal B#, result goes [A#], then [A#,
                        // B#].
                        foreach (var expression in filterExpressions)
                        {
                            result = flag
                                ? result
                                    .Concat(ApplyExpressionToList(filterCriteria, expression))
                                    .ToArray()
                                : ApplyExpressionToList(filterCriteria, expression);

                            switch (expression.ConjunctionOperator)
                            {
                                case "And":
                                case "AndAlso":
                                case "Lambda":
                                    filterCriteria = result;
                                    flag = false;
                                    break;
                                case "Or":
                                case "OrElse":
                                    filterCriteria = mdefs;
                                    flag = true;
                                    break;
                                // An unknown conjunction keeps the current criteria and flag, and
                                // continue moves to the next condition.
                                default:
                                    continue;
                            }
                        }
                        mdefs = result;
                    }

                    return mdefs;
                }

                // Without a cached list the database answers, and an empty answer under a filter
                // is retried against cached searches.
                var mdef = base.LoadIDs<T>(typeInfo, where, session, outerConnection);
                if (!mdef.Any() && where != null)
                {
                    mdef = this.LoadCachedIds<T>(typeInfo, @where);
                }

                return mdef;
            }

            /// <summary>
            /// Recognizes only a filter of ObjectId Equal x AndAlso Name Equal y on searches and
            /// returns ids of searches in the validator cache matching both; any other filter or
            /// type gives an empty array.
            /// </summary>
            private string[] LoadCachedIds<T>(MetaTypeInfo typeInfo, System.Linq.Expressions.Expression<Func<Record, bool>> @where)
            {
                var result = new List<string>();
                if (typeInfo.Type == typeof(SearchMetaData))
                {
                    var whereConditions = ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(where);
                    if (whereConditions.Count() == 2 &&
                        whereConditions[0].ComparisonOperator == "Equal" &&
                        whereConditions[0].ConjunctionOperator == "AndAlso" &&
                        whereConditions[0].LeftPart == "ObjectId" &&
                        whereConditions[1].ComparisonOperator == "Equal" &&
                        whereConditions[1].ConjunctionOperator == "Lambda" &&
                        whereConditions[1].LeftPart == "Name")
                    {
                        foreach (var residual in _virtualCache.GetAllCacheKeys(k => IsSearchMetaDataKey(k)))
                        {
                            SearchMetaData item;
                            if (_virtualCache.TryGetItem(residual, out item)
                                && item != null
                                && item.ObjectId == whereConditions[0].RightPart.ToString()
                                && item.Name == whereConditions[1].RightPart.ToString())
                            {
                                result.Add(item.Id);
                            }
                        }
                    }
                }
                return result.ToArray();
            }

            /// <summary>
            /// Recognizes only an Id in list filter on searches and returns the cached searches
            /// whose ids are in the list; anything else gives an empty list.
            /// </summary>
            private IEnumerable<T> LoadCachedObjects<T>(Type type, System.Linq.Expressions.Expression<Func<Record, bool>> @where)
                where T : class, IReadOnlyMetaDataBrief
            {
                var result = new List<T>();
                if (type == typeof(SearchMetaData))
                {
                    var whereConditions = ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(where);
                    if (whereConditions.Count() == 1 &&
                        whereConditions[0].ComparisonOperator == "in" &&
                        whereConditions[0].LeftPart == "Id")
                    {
                        var ids = whereConditions[0].RightPart as List<string>;
                        foreach (var residual in _virtualCache.GetAllCacheKeys(k => IsSearchMetaDataKey(k)))
                        {
                            T item;
                            if (_virtualCache.TryGetItem(residual, out item) && ids.Contains(item.Id))
                            {
                                result.Add(item);
                            }
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Matches by substring of the key text.
            /// </summary>
            private bool IsSearchMetaDataKey(string key)
            {
                return key.Contains("SearchMetaData");
            }

            /// <summary>
            /// Applies one condition to a list of ids. Fields ending in TableRef compare the whole
            /// id; fields ending in TableName compare the part before the first '#'. The value is
            /// one string or, for list conditions, a list of strings. Other fields or operators
            /// give an empty array.
            /// </summary>
            private string[] ApplyExpressionToList(string[] item, ExpressionConversion.ValidatorWhereExpression filter)
            {
                var listRightSide = filter.RightPart as IList<string>;

                if (filter.LeftPart.EndsWith("TableRef"))
                {
                    switch (filter.ComparisonOperator)
                    {
                        case "Equal":
                        case "in":
                            return Array.FindAll(item, s => listRightSide == null ? (string)filter.RightPart == s : listRightSide.Contains(s));
                        case "notin":
                        case "NotEqual":
                            return Array.FindAll(item, s => listRightSide == null ? (string)filter.RightPart != s : !listRightSide.Contains(s));
                        // For like, a list value matches an id that any element contains, and a
                        // single value matches an id it starts with, so the value "G#S" matches
                        // the id "G#".
                        case "like":
                            return Array.FindAll(item, s =>
                            {
                                if (listRightSide != null) return listRightSide.Any(a => a.Contains(s));
                                return ((string)filter.RightPart).StartsWith(s);
                            });
                    }
                }
                else if (filter.LeftPart.EndsWith("TableName"))
                {
                    switch (filter.ComparisonOperator)
                    {
                        case "Equal":
                        case "in":
                            return Array.FindAll(item, s => listRightSide == null ? (string)filter.RightPart == s.Split('#')[0] : listRightSide.Contains(s.Split('#')[0]));
                        case "notin":
                        case "NotEqual":
                            return Array.FindAll(item, s => listRightSide == null ? (string)filter.RightPart != s.Split('#')[0] : !listRightSide.Contains(s.Split('#')[0]));
                        case "like":
                            return Array.FindAll(item, s =>
                            {
                                if (listRightSide != null) return listRightSide.Any(a => a.Contains(s.Split('#')[0]));
                                return ((string)filter.RightPart).StartsWith(s.Split('#')[0]);
                            });
                    }
                }
                return new string[0];
            }

            /// <summary>
            /// Records an insert in the validator cache instead of the database: rejects a
            /// duplicate, records the key as absent before validation, stores the item, appends the
            /// id to a cached id list and updates the reverse index.
            /// </summary>
            public override void Insert<T>(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, DateTime lastModified, ISessionContext session,
                IConnection outerConnection = null)
            {
                var metaKey = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, metadata.Id);
                var iDsKey  = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);

                // The id is a duplicate when the validator cache or the database has it and the
                // restore cache holds no non-null earlier value for it. A delete of an existing
                // item records that value, so deleting and re-inserting one id passes; a key first
                // recorded by an insert holds null, so inserting it twice throws.
                if (_virtualCache.IsInCache(metaKey) || base.LoadData<T>(metadata.Id, typeInfo, session, outerConnection) != null)
                {
                    if (!_restoreCache.IsInCache(metaKey))
                    {
                        //Notes: Please DO NOT TOUCH THIS, it will be break the metadata validation transactions.
                        var metadataType = typeof(T).ToMetadataType();
                        var name = string.Empty;
                        var boName = string.Empty;
                        GetMetadataObjectNameAndBusinessObjectName(metadataType, metadata, out name, out boName);
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(boName))
                        {
                            // The exception carries the AlreadyExistsError transactional code when
                            // both a name and a business object name were found.
                            var mre = new MetadataRepositoryException($"Attempting to insert Duplicate {metadataType}. {metadataType} \"{name}\" in Business Object \"{boName}\" already exists.");
                            TransactionalResult.SetTransactionalCode(mre, TransactionalCode.AlreadyExistsError);
                            throw mre;
                        }
                        else
                        {
                            throw new MetadataRepositoryException($"Attempting to insert duplicate {typeof(T).ToMetadataType()} metadata but the provided id {metadata.Id} already exists.");
                        }
                    }
                }

                // A null entry records that the item did not exist before validation; Add keeps
                // any earlier entry.
                if (!_restoreCache.IsInCache(metaKey))
                    _restoreCache.Add(metaKey, null);

                // Replaces any cached version of the item.
                _virtualCache.AddorUpdate(metaKey, (T)metadata);
                string[] ids;
                _virtualCache.TryGetItem(iDsKey, out ids);
                // The id list as it was, possibly null, is kept only the first time.
                _restoreCache.Add(iDsKey, ids);

                // The id is appended only when an id list is cached; otherwise later id queries go
                // to the database.
                if(ids != null)
                {
                    ids = AddItem(ids, metadata.Id);
                    _virtualCache.Update(iDsKey, ids);
                }
                // The reverse index is given the outer connection, which may be null.
                MetaDataReverseIndex.Insert(metadata, typeInfo, session, outerConnection);
            }

            /// <summary>
            /// Delegates to Insert with the current rounded UTC time.
            /// </summary>
            public override void PatchInsert<T>(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null)
            {
                Insert<T>(metadata, typeInfo, DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc), session, outerConnection);
            }

            /// <summary>
            /// Records an update in the validator cache: throws a warning when neither the cache
            /// nor the old version has the item, keeps the earlier value in the restore cache, and
            /// stores the new one.
            /// </summary>
            public override void Update<T>(IReadOnlyMetaData metadata, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, DateTime newLastModified,
                ISessionContext session, IConnection outerConnection = null)
            {
                var metaKey = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, metadata.Id);

                if (!_virtualCache.IsInCache(metaKey) && oldMetadata == null)
                {
                    throw new MetadataRepositoryValidatorWarningException($"Warning: Attempting to update {typeof(T).ToMetadataType()} metadata but the provided id {metadata.Id} doesn't exist.");
                }

                T md;
                _virtualCache.TryGetItem(metaKey, out md);

                // The cached version, when present, is recorded in preference to the database's
                // old one; Add keeps only the first value per key.
                if(md == null)
                    _restoreCache.Add(metaKey, oldMetadata);
                else
                    _restoreCache.Add(metaKey, md);

                _virtualCache.AddorUpdate(metaKey, (T)metadata);
                MetaDataReverseIndex.Update(metadata, typeInfo, session, outerConnection);
            }

            /// <summary>
            /// Records a delete in the validator cache: warns when the item is unknown, keeps the
            /// earlier value, removes the item's entry and takes the id out of a cached id list.
            /// </summary>
            public override void Delete<T>(string id, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null, object oldMetadata = null)
            {
                var metaKey = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, id);
                var iDsKey = MakeKey(session, session.DefaultLanguagePack(), typeInfo.Type, IDsCacheKeySuffix);

                if (!_virtualCache.IsInCache(metaKey) && oldMetadata == null)
                {
                    throw new MetadataRepositoryValidatorWarningException(
                        $"Warning: Attempting to delete {typeof(T).ToMetadataType()} metadata but the provided id {id} doesn't exist.");
                }

                T md;
                _virtualCache.TryGetItem(metaKey, out md);

                if (md == null)
                    _restoreCache.Add(metaKey, oldMetadata);
                else
                    _restoreCache.Add(metaKey, md);

                // This removal op makes sure all unchanged items are removed from the validator cache since the data from the database will be fetched
                // during the size of the Dependency validation transaction. In case the version of the object in disk corresponds to the one being validated
                // it makes sense that the data strategy pulls from db and not from caches.
                object value;
                _virtualCache.VirtualCache.TryRemove(metaKey, out value);

                string[] ids;
                _virtualCache.TryGetItem(iDsKey, out ids);

                // The id list is rewritten only when one is cached, after its earlier state is
                // kept in the restore cache.
                if (ids != null)
                {
                    _restoreCache.Add(iDsKey, ids);
                    var newItem = (ids.ToArray()).Where(w => w != id).ToArray();
                    _virtualCache.Update(iDsKey, newItem);
                }
                MetaDataReverseIndex.Delete(id, typeInfo, session, outerConnection);
            }

            public override void PatchUpdate<T>(IReadOnlyMetaData metadata, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, ISessionContext session,
                IConnection outerConnection = null)
            {
                Update<T>(metadata, oldMetadata, typeInfo, DateTime.SpecifyKind(new SqlDateTime(DateTime.UtcNow).Value, DateTimeKind.Utc), session, outerConnection);
            }

            /// <summary>
            /// Returns a new array with name appended.
            /// </summary>
            private string[] AddItem(IEnumerable<string> item, string name)
            {
                var result = item.ToList();
                result.Add(name);
                return result.ToArray();
            }

            /// <summary>
            /// Finds the display name and business object ref of an item for the duplicate message.
            /// Known kinds read fixed properties, others read Name and TableRef or ObjectId by
            /// reflection. The ref then loses a trailing '#' and has its other '#' turned into '.',
            /// so "G#" gives "G" and "G#S" gives "G.S". Any exception leaves the values set so far.
            /// </summary>
            public void GetMetadataObjectNameAndBusinessObjectName(MetadataType metadataType, IReadOnlyMetaData readOnlyMetadata, out string name, out string boName)
            {
                name = boName = string.Empty;
                if (readOnlyMetadata != null)
                {
                    try
                    {
                        switch (metadataType)
                        {
                            case MetadataType.Table:
                                var tableMetadata = (ITableMetaData)readOnlyMetadata;
                                name = tableMetadata.TableName;
                                boName = tableMetadata.TableRef;
                                break;
                            case MetadataType.Layout:
                                var layoutMetadata = (ILayoutMetaData)readOnlyMetadata;
                                name = layoutMetadata.Name;
                                boName = layoutMetadata.TableRef;
                                break;
                            case MetadataType.Grid:
                                var gridMetadata = (IGridMetaData)readOnlyMetadata;
                                name = gridMetadata.Name;
                                boName = gridMetadata.TableRef;
                                break;
                            case MetadataType.Form:
                                var formMetadata = (IFormMetaData)readOnlyMetadata;
                                name = formMetadata.Name;
                                boName = formMetadata.TableRef;
                                break;
                            case MetadataType.QuickAction:
                                var quickActionMetadata = (IQuickActionMetaData)readOnlyMetadata;
                                name = quickActionMetadata.Name;
                                boName = quickActionMetadata.TableRef;
                                break;
                            case MetadataType.SearchSubscription:
                            case MetadataType.Search:
                                var searchMetaData = (ISearchMetaData)readOnlyMetadata;
                                name = searchMetaData.Name;
                                boName = searchMetaData.ObjectId;
                                break;
                            case MetadataType.ViewPart:
                                var viewPartMetadata = (IViewPartMetaData)readOnlyMetadata;
                                name = viewPartMetadata.Name;
                                boName = viewPartMetadata.TableRef;
                                break;
                            case MetadataType.BusinessRule:
                                var businessRuleDef = (BusinessRuleDef)readOnlyMetadata;
                                name = businessRuleDef.Name;
                                boName = businessRuleDef.TableRef;
                                break;
                            case MetadataType.ValidationList:
                                var validationListDef = (IValidationListDefinition)readOnlyMetadata;
                                name = validationListDef.Name;
                                boName = validationListDef.TableRef;
                                break;
                            default:
                                // Single throws unless exactly one property matches, and that
                                // exception is swallowed below.
                                PropertyInfo[] propInfo = readOnlyMetadata?.GetType()?.GetProperties();
                                if (propInfo != null)
                                {
                                    name = (propInfo?.Single(p => p.Name == "Name")?.GetValue(readOnlyMetadata)) as string;
                                    boName = (propInfo?.Single(p => p.Name == "TableRef" || p.Name == "ObjectId")
                                        ?.GetValue(readOnlyMetadata)) as string;
                                }
                                break;
                        }
                        if (boName.Trim().EndsWith("#"))
                            boName = boName.Trim().Substring(0, boName.Length - 1);
                        boName = boName.Replace('#', '.');
                    }    
                    catch (Exception)
                        {

                        }
                }
            }
        }

        // Object deals with the translation of the queries issued for database by the metadata repository when running Dependency validation.
        // This object also acts as the decorator for metadata items modified during validation.
        internal class ValidatorVirtualCachingStrategy : IMetaDataCachingStrategy
        {
            /// <summary>
            /// Marker stored when a factory returned null, so a miss is remembered: IsInCache
            /// reports false for it and TryGetItem returns true with a null item.
            /// </summary>
            private static readonly object MetaDataNotFound = new object();
            private readonly ValidatorRestoreCachingStrategy _restoreCache;

            /// <summary>
            /// Keyed by the strings MakeKey builds; values are metadata items, id arrays or the
            /// marker.
            /// </summary>
            private readonly ConcurrentDictionary<string, object> _virtualCache =
                new ConcurrentDictionary<string, object>();

            /// <summary>
            /// Exposed so ValidatorVirtualDataStrategy can remove entries directly.
            /// </summary>
            public ConcurrentDictionary<string, object> VirtualCache
            {
                get { return (_virtualCache); }
            }

            public ValidatorVirtualCachingStrategy()
            {
                // Each validator cache owns one restore cache for its whole life.
                _restoreCache = new ValidatorRestoreCachingStrategy();  
            }

            public ValidatorRestoreCachingStrategy RestoreCache()
            {
                return _restoreCache;
            }

            /// <summary>
            /// Returns the stored value, or runs createItem for a new key and stores its result or
            /// the marker; a marker gives null, so a missing item is not loaded again until its
            /// entry is removed.
            /// </summary>
            public T GetItem<T>(string key, Func<T> createItem, object syncObject, ISessionContext sessionContext) where T : class
            {
                var result = _virtualCache.GetOrAdd(key, k => (object)createItem() ?? MetaDataNotFound);
              
                if (result == MetaDataNotFound)
                {
                    return null;
                }

                // Runs on every read of a rule, not only when it is first stored.
                if ((T)result is RuleMetaData)
                {
                    //This is not good for validator context, but SaveAs feature needs this.
                    ((RuleMetaData)result).SanityCheck();
                }

                return (T)result;
            }

            /// <summary>
            /// Deletes do nothing here, so repository cache invalidation never drops validator
            /// entries; they change only through the add and update methods, TryRemove on
            /// VirtualCache, Clear and ClearList.
            /// </summary>
            public void DeleteItem(string key)
            {
            }

            public void DeleteItem(IEnumerable<string> keys)
            {
            }

            public void DeleteItem(params string[] keys)
            {
            }

            /// <summary>
            /// Removes then adds, so the new value replaces any old one, including the marker.
            /// </summary>
            public void AddorUpdate(string key, object cacheItem)
            {
                object obj;
                _virtualCache.TryRemove(key, out obj);
                _virtualCache.TryAdd(key, cacheItem);
            }

            /// <summary>
            /// Keeps an existing entry unchanged.
            /// </summary>
            public void AddItem(string key, object cacheItem)
            {
                _virtualCache.TryAdd(key, cacheItem);
            }

            /// <summary>
            /// Same steps as AddorUpdate.
            /// </summary>
            public void UpdateItem(string key, object cacheItem)
            {
                object obj;
                _virtualCache.TryRemove(key, out obj);
                _virtualCache.TryAdd(key, cacheItem);
            }

            /// <summary>
            /// Replaces the value only when the current one equals currentCacheItem.
            /// </summary>
            public void Update(string key, object updatedCacheItem, object currentCacheItem)
            {
                _virtualCache.TryUpdate(key, updatedCacheItem, currentCacheItem);
            }

            /// <summary>
            /// Replaces the current value; when the key is absent nothing is added.
            /// </summary>
            public void Update(string key, object updatedCacheItem)
            {
                object currentCacheItem;
                _virtualCache.TryGetValue(key, out currentCacheItem);
                _virtualCache.TryUpdate(key, updatedCacheItem, currentCacheItem);
            }

            /// <summary>
            /// Removes from both the validator cache and its restore cache every key starting with
            /// the tenant's general-category key prefix, whatever item type and kind are passed.
            /// </summary>
            public void Clear(string tenantId, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind)
            {
                HeatCacheResetRule heatResetRule = new HeatCacheResetRule(tenantId, HeatCacheItemType.CacheGeneral);
                var keyStartPattern = heatResetRule.GetKeyStartPattern();

                foreach (var key in _virtualCache
                    .Select(entry => entry.Key)
                    .Where(k => k.StartsWith(keyStartPattern))
                    .ToList())
                {
                    object removedCacheValue;
                    _virtualCache.TryRemove(key, out removedCacheValue);
                }

                foreach (var key in _restoreCache.RestoreCache
                    .Select(entry => entry.Key)
                    .Where(k => k.StartsWith(keyStartPattern))
                    .ToList())
                {
                    object removedCacheValue;
                    _restoreCache.RestoreCache.TryRemove(key, out removedCacheValue);
                }
            }

            /// <summary>
            /// Same removal as Clear; the item type list does not narrow it.
            /// </summary>
            public void ClearList(string tenantId, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind)
            {
                HeatCacheResetRule heatResetRule = new HeatCacheResetRule(tenantId, HeatCacheItemType.CacheGeneral);
                var keyStartPattern = heatResetRule.GetKeyStartPattern();

                foreach (var key in _virtualCache
                    .Select(entry => entry.Key)
                    .Where(k => k.StartsWith(keyStartPattern))
                    .ToList())
                {
                    object removedCacheValue;
                    _virtualCache.TryRemove(key, out removedCacheValue);
                }

                foreach (var key in _restoreCache.RestoreCache
                    .Select(entry => entry.Key)
                    .Where(k => k.StartsWith(keyStartPattern))
                    .ToList())
                {
                    object removedCacheValue;
                    _restoreCache.RestoreCache.TryRemove(key, out removedCacheValue);
                }
            }

            /// <summary>
            /// False for an absent key, a null value and the marker.
            /// </summary>
            public bool IsInCache(string key)
            {
                object entry;
                _virtualCache.TryGetValue(key, out entry);
                return entry != null && entry != MetaDataNotFound;
            }

            /// <summary>
            /// True with the item when the stored value is of type T, true with null for the
            /// marker, and false with null otherwise, including a value of another type such as an
            /// id array asked for as a search.
            /// </summary>
            public bool TryGetItem<T>(string key, out T result) where T : class
            {
                object entry;
                _virtualCache.TryGetValue(key, out entry);
                if (entry != null && entry is T)
                {
                    result = (T)entry;
                    return true;
                }
                else
                {
                    result = null;
                    return entry == MetaDataNotFound;
                }
            }

            /// <summary>
            /// Returns a lazy sequence over the live dictionary, filtered by the key test when one
            /// is given.
            /// </summary>
            public IEnumerable<string> GetAllCacheKeys(Func<string, bool> @where = null)
            {
                if (@where != null)
                {
                    return _virtualCache.Where(e => @where(e.Key.ToString())).Select(e => e.Key);
                }
                return _virtualCache.Select(e => e.Key);
            }
        }

        // This cache holds what we call pre-MDU values, that is, the values the metadata had before the transaction begun.
        // This cache is a subset of the items being cached in the ValidatorVirtualCachingStrategy
        internal class ValidatorRestoreCachingStrategy
        {
            /// <summary>
            /// Keyed like the validator cache; a null value means the item did not exist before
            /// validation.
            /// </summary>
            private readonly ConcurrentDictionary<string, object> _restoreCache = new ConcurrentDictionary<string, object>();

            public ConcurrentDictionary<string, object> RestoreCache
            {
                get { return _restoreCache; }
            }

            /// <summary>
            /// Separate from the validator cache's marker, so markers of the two classes never
            /// compare equal.
            /// </summary>
            private static readonly object MetaDataNotFound = new object();

            /// <summary>
            /// For a new key stores createItem, or the marker for null, and returns the stored
            /// value; the marker gives null.
            /// </summary>
            public T GetItem<T>(string key, T createItem) where T : class
            {
                var result = _restoreCache.GetOrAdd(key, k => (object)createItem ?? MetaDataNotFound);

                if (result != MetaDataNotFound)
                {
                    return (T)result;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns true only when a non-null value was removed.
            /// </summary>
            public bool DeleteItem(string key)
            {
                object removedCacheValue;
                _restoreCache.TryRemove(key, out removedCacheValue);
                return removedCacheValue != null;
            }

            public void DeleteItem(IEnumerable<string> keys)
            {
                foreach (var key in keys)
                {
                    object removedCacheValue;
                    _restoreCache.TryRemove(key, out removedCacheValue);
                }
            }

            /// <summary>
            /// Drops every recorded value.
            /// </summary>
            public void Clear()
            {
                _restoreCache.Clear();
            }

            /// <summary>
            /// The first value per key wins, so the restore cache keeps the state from before the
            /// first change in this validation.
            /// </summary>
            public void Add(string key, object cacheItem)
            {
                if (!_restoreCache.ContainsKey(key))
                {
                    _restoreCache.TryAdd(key, cacheItem);
                }
            }

            /// <summary>
            /// False for an absent key, a null value (an item that did not exist before) and the
            /// marker.
            /// </summary>
            public bool IsInCache(string key)
            {
                object entry;
                _restoreCache.TryGetValue(key, out entry);
                return entry != null && entry != MetaDataNotFound;
            }

            /// <summary>
            /// Same rules as the validator cache's TryGetItem, returning default(T) on a miss since
            /// T has no class constraint here.
            /// </summary>
            public bool TryGetItem<T>(string key, out T result)
            {
                object entry;
                _restoreCache.TryGetValue(key, out entry);
                if (entry != null && entry is T)
                {
                    result = (T)entry;
                    return true;
                }
                else
                {
                    result = default(T);
                    return entry == MetaDataNotFound;
                }
            }
        }
    }
}
