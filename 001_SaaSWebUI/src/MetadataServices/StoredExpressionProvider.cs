/*
 * Supplies the stored-expression accessor and updater to callers that work through
 * IMetadataProvider. Callers can inject the pair directly, or the provider builds them from a
 * session: a MetadataAccess, plus an update object that wraps a stored-expression validator. It
 * reports StoredExpression as its only supported type.
 */
using System.Collections.Generic;
using DataLayer.Backups;
using DataLayer.StoredValues;
using DataLayer.StoredPrompts;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.StoredValues;
using SaaS.WebUI.AdminUI.StoredPrompts;
using SaaS.WebUI.MetadataServices.StoredValues;
using SaaS.WebUI.MetadataServices.StoredPrompts;
using SaaS.WebUI.MetadataServices.StoredExpressions;
using SaaS.WebUI.AdminUI.StoredExpressions;

namespace SaaS.WebUI.MetadataServices
{
    /// <summary>
    /// StoredExpression Metadata Provider
    /// </summary>
    public class StoredExpressionProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        /// <summary>
        /// Metadata Accessor
        /// </summary>
        private readonly IMetadataAccess _accessor;

        /// <summary>
        /// Metadata Updater
        /// </summary>
        private readonly IMetadataUpdate _updater;

        
        /// <summary>
        /// Constructor StoredExpressionProvider class
        /// </summary>
        /// <param name="accessor"></param>
        /// <param name="updater"></param>
        public StoredExpressionProvider(IMetadataAccess accessor, IMetadataUpdate updater)
        {            
            // Stores the injected objects as given, with no null check.
            _accessor = accessor;
            _updater = updater;
        }

        

        /// <summary>
        /// Constructor StoredExpressionProvider class
        /// </summary>
        /// <param name="sessionContext"></param>
        public StoredExpressionProvider(DataLayer.ISessionContext sessionContext)
        {
            _accessor = new MetadataAccess(sessionContext);
            // The validator gets read-only metadata and a ValidateOnSave2 built from the session
            // with its other two arguments null.
            var validator = new StoredExpressionsValidator(DataLayer.Meta.Readonly, new ValidateOnSave2(sessionContext, null, null), sessionContext, null);
            // The updater wraps that validator and also gets read-only metadata. The accessor
            // built above is not passed to it.
            _updater = new StoredExpressionMetaDataUpdate(sessionContext,DataLayer.Meta.Readonly, validator, null);
        }

        #region IMetadataProvider Members


        public IMetadataAccess GetAccessor()
        {
            return _accessor;
        }

        public IMetadataUpdate GetUpdater()
        {
            return _updater;
        }

        #endregion


        #region ISupportedMetadataTypes Members


        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            // A new one-element array is returned on each call.
            return new [] { MetadataType.StoredExpression};
        }


        #endregion

    }
}
