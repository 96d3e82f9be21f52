using System.Collections.Generic;
using DataLayer.Backups;
using SaaS.StandardizedMetadata;
using DataLayer.StoredPrompts;
using SaaS.WebUI.AdminUI.StoredPrompts;
using SaaS.WebUI.MetadataServices.StoredPrompts;

namespace SaaS.WebUI.MetadataServices
{
    /// <summary>
    /// StoredPrompt Metadata Provider
    /// </summary>
    public class StoredPromptProvider : IMetadataProvider, ISupportedMetadataTypes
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
        public StoredPromptProvider(DataLayer.ISessionContext sessionContext, IStoredPromptRepository repository = null, IStoredPromptValidator validator = null, IMetadataAccess metadataAccess = null, IMetadataUpdate metadataUpdate = null)
        {
            _accessor = metadataAccess ?? new MetadataAccess(sessionContext);
            _updater = metadataUpdate ?? new StoredPromptMetaDataUpdator(_accessor, sessionContext, repository ?? new StoredPromptRepository(sessionContext), validator ?? new StoredPromptValidator(repository ?? new StoredPromptRepository(sessionContext)));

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
            return new[] { MetadataType.StoredPrompt };
        }
        #endregion

    }
}
