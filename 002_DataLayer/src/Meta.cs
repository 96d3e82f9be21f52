/*
 * Picks one metadata repository when the class is first used and exposes that same instance as a
 * read-only registry and as a writable repository. It also offers helpers that join and split
 * composite ids. The static constructor first installs the common change logger. It then reads the
 * cache-expiration setting from the app settings to decide which factory builds the repository.
 * The id helpers and the two-part Get extensions all pass their ids through RuleOverrideMetaData,
 * so every composite id is built and split in one format.
 */
using System.Configuration;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using DataLayer.Revisions.R1;

namespace DataLayer
{
    public static class Meta
    {
        private static IMetaDataRegistry registry;
        private static IMetaDataRepository repository;

        /// <summary>
        /// The change logger is set before the repository is created.
        /// </summary>
        static Meta()
        {
            Log.CommonChangeLogger.SetChangeLogger(new Log.CommonChangeLogger());

            var minString = ConfigurationManager.AppSettings.Get("InternalServicesCacheExpirationInMinutes");

            // Only a positive whole number selects the internal-services repository. For example,
            // "15" gives a 15-minute cache expiration, while a missing value, "abc", "0" or "-5"
            // falls through to the web repository.
            if (minString != null && int.TryParse(minString, out var mins) && mins > 0)
            {
                var repo = MetaDataRepository.CreateForInternalServices(mins,
                    DataLayer.Modularization.ModuleMetaDataFilter.Instance,
                    new DataLayer.Localization.LocalizationMetadataProcessor()
                );
                // The same object fills both fields, so Readonly and Writable always reach one
                // shared instance.
                repository = repo;
                registry = repo;
            }
            else
            {
                var repo = MetaDataRepository.CreateForWeb(
                    DataLayer.Modularization.ModuleMetaDataFilter.Instance,
                    new DataLayer.Localization.LocalizationMetadataProcessor()
                );
                repository = repo;
                registry = repo;
            }
        }

        public static IMetaDataRegistry Readonly => registry;

        public static IMetaDataRepository Writable => repository;

        public static class WebForms
        {
            /// <summary>
            /// Each call builds a new ObjectQuery bound to the given session.
            /// </summary>
            public static ObjectTableMap Get(ISessionContext session)
            {
                return new ObjectQuery(session);
            }
        }

        /// <summary>
        /// Joins the two id parts with the array overload of CreateId, then passes the session and
        /// optional connection through unchanged to the repository's own Get.
        /// </summary>
        public static T Get<T>(this IMetaDataRepository repository, string id1, string id2, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData, IMetaData
        {
            return repository.Get<T>(CreateId(new[] { id1, id2 }), session, outerConnection);
        }

        /// <summary>
        /// Works like the repository overload, but T only needs to be IReadOnlyMetaData.
        /// </summary>
        public static T Get<T>(this IMetaDataRegistry registry, string id1, string id2, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaData
        {
            return registry.Get<T>(CreateId(new[] { id1, id2 }), session, outerConnection);
        }

        public static string CreateId(string id1, string id2)
        {
            return RuleOverrideMetaData.CreateId(id1, id2);
        }

        public static string CreateId(string[] ids)
        {
            return RuleOverrideMetaData.CreateId(ids);
        }

        /// <summary>
        /// Splits a composite id made by CreateId back into its parts; MetaDataChangeLogger uses it
        /// to build row filters.
        /// </summary>
        public static string[] GetId(string id)
        {
            return RuleOverrideMetaData.GetId(id);
        }
    }
}
