using System.Collections.Generic;
using DataLayer.StoredValues;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.StoredValues;
using SaaS.WebUI.MetadataServices.StoredValues;

namespace SaaS.WebUI.MetadataServices
{
    /// <summary>
    /// StoredValues Metadata Provider
    /// </summary>
    public class StoredValueProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        private IMetadataAccess _accessor;
        private IMetadataUpdate _updater;

        /// <summary>
        /// Constrctor
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="repository"></param>
        /// <param name="validator"></param>
        /// <param name="metadataAccess"></param>
        /// <param name="metadataUpdate"></param>
        public StoredValueProvider(DataLayer.ISessionContext sessionContext, IStoredValuesRepository repository = null, IStoredValuesValidator validator = null, IMetadataAccess metadataAccess = null, IMetadataUpdate metadataUpdate = null)
        {
            _accessor = metadataAccess ?? new MetadataAccess(sessionContext);
            _updater = metadataUpdate ?? new StoredValueMetaDataUpdator(_accessor, sessionContext, repository ?? new StoredValuesRepository(sessionContext), validator ?? new StoredValuesValidator(repository ?? new StoredValuesRepository(sessionContext)));

        }

        #region IMetadataProvider Members

        /// <summary>
        /// Get Metadata accessor
        /// </summary>
        /// <returns>The metadata accessor</returns>
        public IMetadataAccess GetAccessor()
        {
            return _accessor;
        }

        /// <summary>
        /// Get Metadata Updator
        /// </summary>
        /// <returns>The metadata updater</returns>
        public IMetadataUpdate GetUpdater()
        {
            return _updater;
        }
        #endregion

        #region ISupportedMetadataTypes Members

        /// <summary>
        /// List of supported metadata types
        /// </summary>
        /// <returns>A array of supported metadata types</returns>
        public IEnumerable<MetadataType> SupportedMetadataTypes() 
        {
            return new[] { MetadataType.StoredValue };
        }
        #endregion

    }
}
