/*
 * Provides the Data metadata type by pairing one DataAccess with a DataUpdate built on that same
 * accessor.
 */
using System.Collections.Generic;
using DataLayer;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class DataProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        private readonly DataAccess _accessor;
        private readonly DataUpdate _updater;

        public DataProvider(ISessionContext sessionContext, HashSet<string> dataFlags)
        {
            _accessor = new DataAccess(sessionContext, dataFlags);
            // The updater receives the accessor instance created just above, so both work against
            // the same access object.
            _updater = new DataUpdate(_accessor, sessionContext);
        }

        /// <summary>
        /// Gets metadata accessor
        /// </summary>
        /// <returns>Metadata accessor</returns>
        public IMetadataAccess GetAccessor()
        {
            return _accessor;
        }

        /// <summary>
        /// Gets metadata updater
        /// </summary>
        /// <returns>Metadata updater</returns>
        public IMetadataUpdate GetUpdater()
        {
            return _updater;
        }

        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            // Data is the only supported type, and each call returns a new list.
            return new List<MetadataType> { MetadataType.Data };
        }
    }
}
