/*
 * Loads validation list definitions by RecId and caches them in HeatCacheController for five
 * minutes. The cache key combines the application, the language pack and the RecId. On a miss,
 * GetValidationList reads the JSON Definition column from Bradalin_def_validation_lists,
 * deserializes it and sets RecId from the argument. The first overload opens its own connection
 * and disposes it afterwards. The second uses the connection it is given and leaves it open.
 */
using HEAT.Cache;
using HEAT.Cache.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace DataLayer
{
    public static class ValidationListController
    {
        /// <summary>
        /// Object to synchronize cache access for each tenant.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Every entry inserted here expires five minutes after insertion.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration { Expiration = TimeSpan.FromMinutes(5) };

        public static MetaDataDefinition.Revisions.R1.ValidationListDefinition FindValidationList(string recId,
            ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return FindValidationList(recId, sessionContext, connection);
            }
        }

        public static MetaDataDefinition.Revisions.R1.ValidationListDefinition FindValidationList(string recId,
            ISessionContext sessionContext, IConnection connection)
        {
            // Cache key
            var cacheKey = MakeKey<MetaDataDefinition.Revisions.R1.ValidationListDefinition>(sessionContext, sessionContext.LanguagePack(), recId);

            // Fetch from cache
            var validationList = HeatCacheController.Cache.GetValue<MetaDataDefinition.Revisions.R1.ValidationListDefinition>(cacheKey);

            // On a miss the database result is inserted under the same key. A null result is also
            // passed to Insert.
            if (validationList == null)
            {
                // Get from database
                validationList = GetValidationList(recId, connection);

                HeatCacheController.Cache.Insert(cacheKey, validationList, _cacheConfig);
            }

            return validationList;
        }

        /// <summary>
        /// Because the language pack is part of the key, each language gets its own cached copy of
        /// the same list.
        /// </summary>
        private static string MakeKey<T>(ISessionContext sessionContext, string languageId, string id)
        {
            return new HeatCacheKey(HeatCacheItemType.BODefinition,
               sessionContext.ApplicationID(), typeof(T).Name, id)
            {
                LanguagePack = languageId
            }.ToString();
        }

        /// <summary>
        /// Returns null when no row matches. The query is disposed after the select by the using
        /// block.
        /// </summary>
        private static MetaDataDefinition.Revisions.R1.ValidationListDefinition GetValidationList(string recId, IConnection connection)
        {
            var query = new Query { Connection = connection };
            using (query)
            {
                query.AddTable("Bradalin_def_validation_lists");
                query.AddField("Definition");
                query.AddWhere(r => r["RecId"] == recId);

                return query.Select(r =>
                {
                    var validationList = JsonConvert.DeserializeObject<MetaDataDefinition.Revisions.R1.ValidationListDefinition>((string)r["Definition"]);
                    if (validationList != null)
                    {
                        validationList.RecId = recId;
                    }

                    return validationList;

                }).FirstOrDefault();
            }
        }
    }
}
